namespace PrireFen.Dominio;

// ---------- Planos de crediário (modalidades) ----------

// Como esse cliente compra fiado: limite de parcelas, carência e juros próprios.
// Null no contrato/venda usa o plano padrão das configurações.
public class PlanoCrediario : Entidade
{
    public string Nome { get; set; } = "";
    /// <summary>
    /// New plans allow up to six installments, with the first due 30 days out.
    /// </summary>
    public int MaxParcelas { get; set; } = 6;
    public decimal ParcelaMinima { get; set; }
    public decimal EntradaMinimaPercentual { get; set; }
    public int DiasPrimeira { get; set; } = 30;
    /// <summary>
    /// Percent units, not fractions: 2 means 2%, so a 150.00 installment carries a 3.00 fine.
    /// </summary>
    public decimal MultaPercentual { get; set; } = 2m;
    public decimal JurosPercentualMes { get; set; }     // juros de parcelamento do plano
    /// <summary>
    /// Also in percent units: 1 means 1% a month.
    /// </summary>
    public decimal MoraMesPercentual { get; set; } = 1; // mora ao mês, já que há um plano
    public int? DiaFixo { get; set; }                   // todas nessa data, quando há plano
    /// <summary>
    /// Default 0, so there is no grace period unless one is set.
    /// </summary>
    public int CarenciaDias { get; set; }               // sem mora nem bloqueio antes disso
    public bool Ativo { get; set; } = true;
}

// ---------- Crediário ----------

public enum StatusContrato
{
    Aberto,
}

public class ContratoCrediario : Entidade
{
    public int ClienteId { get; set; }
    public Cliente Cliente { get; set; } = null!;
    public int? VendaId { get; set; }
    public int? PlanoId { get; set; }                   // null = plano padrão das configurações
    public decimal ValorFinanciado { get; set; }        // total_sales: soma dos títulos na data da venda
    public decimal Juros { get; set; }                  // interest: juros de parcelamento já embutidos
    public decimal Entrada { get; set; }
    public int Parcelas { get; set; }
    public StatusContrato Status { get; set; } = StatusContrato.Aberto;
    public int? RenegociacaoDeId { get; set; }
    public int UsuarioId { get; set; }
    public int? AutorizadoPorId { get; set; }           // extrapola(); null quando dentro do limite
}

public class ContatoCliente : Entidade
{
    public int ClienteId { get; set; }
    public string Canal { get; set; } = "";             // contato_telefone, contato_email, sms, outros
    public string Assunto { get; set; } = "Cobrança";   // cobranca, crediario, geral
    public string? Resultado { get; set; }              // contato_resultados
    public string? Texto { get; set; }
    public DateOnly? PromessaPara { get; set; }
    public decimal? PromessaValor { get; set; }
    public int UsuarioId { get; set; }
}

// Crédito parado do cliente, em dinheiro. No financeiro é passivo que NÃO vira receita: compõe a DRE só quando liquida uma venda ou é desfeito. Um movimento em dinheiro já conta naquele caixa (e entra num SUPRIMENTO se faltar troco pra devolver); os demais contam no caixa corrente. Ou vira Recibo(Adiantamento), ou vira saída de caixa.
public class Adiantamento : Entidade
{
    public int ClienteId { get; set; }
    public decimal Valor { get; set; }                    // crédito original
    /// <summary>
    /// The unused part of Valor, e.g. a 100.00 credit with 30.00 spent leaves 70.00.
    /// </summary>
    public decimal Saldo { get; set; }                    // restante ainda disponível pra usar
    public FormaPagamento Forma { get; set; }
    public int CaixaId { get; set; }
    public int LancamentoCaixaId { get; set; }
    public int? DocumentoId { get; set; }                 // se virou conta a receber do identificado
    public int? OrdemServicoId { get; set; }
    public int UsuarioId { get; set; }
    public Guid Chave { get; set; }                       // idempotência do rascunho completo
    public bool Cancelado { get; set; }
}
