namespace PrireFen.Dominio;

// ---------- Recibo de caixa ----------

public class ReciboCaixa : Entidade
{
    public Guid Chave { get; set; }                        // idempotência
    public TipoRecibo Tipo { get; set; }
    public int? ClienteId { get; set; }
    public int CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Null means not reversed. The reversal is recorded on this same row, not as a new receipt.
    /// </summary>
    public DateTime? EstornadoEm { get; set; }
    public int? EstornadoPorId { get; set; }
    public int? CaixaEstornoId { get; set; }              // lançamento de reversão no caixa
    public string? MotivoEstorno { get; set; }
    public string HashConteudo { get; set; } = "";

    public List<ReciboForma> Formas { get; set; } = new();
}

public class ReciboForma
{
    public int Id { get; set; }
    public int ReciboCaixaId { get; set; }
    public FormaPagamento Forma { get; set; }
    public decimal Valor { get; set; }
    public decimal? ValorRecebido { get; set; }
    /// <summary>
    /// For cash, change is what was handed over minus Valor, e.g. 50.00 − 37.50 = 12.50.
    /// </summary>
    public decimal Troco { get; set; }
    /// <summary>
    /// Defaults to 1 for forms paid at once.
    /// </summary>
    public int Parcelas { get; set; } = 1;
    public string? Bandeira { get; set; }
    public string? Autorizacao { get; set; }
}

// ---------- Administradoras e taxas de cartão ----------

// Quanto a operadora cobra. A tarifa é específica do desenho do Brasil (a Stone, por exemplo, cobra R$0,55 fixo por transação).
public class TaxaCartao : Entidade
{
    public string Operadora { get; set; } = "";
    public string? Bandeira { get; set; }
    public FormaPagamento Forma { get; set; }
    /// <summary>
    /// Both bounds default to 1, so a new row covers single-installment sales only.
    /// </summary>
    public int ParcelasDe { get; set; } = 1;
    public int ParcelasAte { get; set; } = 1;
    public decimal Percentual { get; set; }
    public decimal Tarifa { get; set; }
    /// <summary>
    /// The settlement delay defaults to 30. DiasUteis switches the count to business days.
    /// </summary>
    public int Dias { get; set; } = 30;
    public bool DiasUteis { get; set; }
    public int? ContaFinanceiraId { get; set; }
    public DateOnly Inicio { get; set; }
    public DateOnly? Fim { get; set; }                    // null = vigente
}

// O recebimento previsto de uma transação de cartão: uma linha por parcela, com a data prevista do crédito
public class RecebivelCartao : Entidade
{
    public int VendaPagamentoId { get; set; }
    public int? TaxaCartaoId { get; set; }
    /// <summary>
    /// Position of this row among Parcelas, e.g. 2 of 3.
    /// </summary>
    public int Parcela { get; set; }
    public int Parcelas { get; set; }
    public decimal Bruto { get; set; }
    public decimal Taxa { get; set; }                     // o que a operadora descontou
    public decimal Liquido { get; set; }
    public DateOnly Previsto { get; set; }
    public StatusRecebivel Status { get; set; } = StatusRecebivel.Previsto;
    public string? Nsu { get; set; }                      // casa com o arquivo da operadora
    public string? ChaveArquivo { get; set; }             // idempotência do crédito real
    public int? MovimentoFinanceiroId { get; set; }       // o crédito bancário que diz que caiu
    public DateOnly? BaixadoEm { get; set; }
}

// ---------- Recorrências ----------

// A regra que gera contas a pagar e a receber sozinha no dia certo. É do financeiro, não do estoque: uma compra que se repete, uma mensalidade, o aluguel, a energia. Configura uma vez e o sistema trabalha.
public class Recorrencia : Entidade
{
    public string Descricao { get; set; } = "";
    public TipoTitulo Tipo { get; set; }
    public int? FornecedorId { get; set; }
    public int? ClienteId { get; set; }
    public int? PlanoContaId { get; set; }
    public int? CentroCustoId { get; set; }
    public decimal Valor { get; set; }
    public bool Estimado { get; set; }                    // a conta real aparece com aviso de estimada

    public Periodicidade Periodicidade { get; set; }
    public int? CadaDias { get; set; }                    // dias corridos entre uma e outra
    public DateOnly Inicio { get; set; }
    public DateOnly? Fim { get; set; }                    // null = até alguém encerrar
    public int? Vezes { get; set; }
    /// <summary>
    /// A short holds at most 16 flags.
    /// </summary>
    public short FimDeSemana { get; set; }                // bitmask: Sabado | Domingo
    /// <summary>
    /// Separate from Ativa, so a rule can be paused and resumed without being ended.
    /// </summary>
    public bool Pausada { get; set; }
    public bool Ativa { get; set; } = true;
    public int UsuarioId { get; set; }
}
