namespace PrireFen.Dominio;

// ---------- Itens da venda (custos extras e receita de controlados) ----------

public class VendaItemComponente
{
    public int Id { get; set; }
    public int VendaItemId { get; set; }
    public int ProdutoId { get; set; }
    public decimal Quantidade { get; set; }
    public decimal? CustoUnitario { get; set; }
    public decimal ValorRateado { get; set; }              // parcela do preço do pai
}

public class VendaItemLote
{
    public int Id { get; set; }
    public int VendaItemId { get; set; }
    public int ProdutoId { get; set; }                     // não soma: calcada no VendaItem
    public int LoteId { get; set; }
    public decimal Quantidade { get; set; }
    /// <summary>
    /// Returnable from this lot is Quantidade minus Devolvida, e.g. 5 − 2 = 3.
    /// </summary>
    public decimal Devolvida { get; set; }
}

public class VendaItemComplemento
{
    public int Id { get; set; }
    public int VendaItemId { get; set; }
    public int? OpcaoId { get; set; }
    public int? ProdutoId { get; set; }
    public string Descricao { get; set; } = "";
    /// <summary>
    /// Defaults to 1, so an add-on saved without a quantity counts as one.
    /// </summary>
    public decimal Quantidade { get; set; } = 1;
    public decimal Preco { get; set; }
}

// Vale de troca emitido numa devolução (vale_crédito ou troca_back)
public class TicketTroca : Entidade
{
    public int VendaItemId { get; set; }
    public decimal Quantidade { get; set; }
    public string Codigo { get; set; } = "";
    public DateOnly ValidoAte { get; set; }
    /// <summary>
    /// Null means the voucher has not been redeemed.
    /// </summary>
    public DateTime? UsadoEm { get; set; }
}

// ---------- Operação única ----------

public class OperacaoUnica
{
    public Guid Chave { get; set; }
    public string Tipo { get; set; } = "";                 // venda, estorno, devolucao, avulsa
    public int? ResultadoId { get; set; }
    public string? ResultadoJson { get; set; }
    /// <summary>
    /// Set in UTC when the object is built, so compare it only with other UTC times.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stored beside Chave so a repeated key can be compared with the content it first arrived
    /// with.
    /// </summary>
    public string HashConteudo { get; set; } = "";
}

// ---------- Venda-pedido ----------

public class VendaPedido
{
    public int VendaId { get; set; }
    public int PedidoId { get; set; }
    public decimal ValorItens { get; set; }
    /// <summary>
    /// Kept apart from ValorItens so the service charge is never mixed into the item amount.
    /// </summary>
    public decimal ValorServico { get; set; }
}

// Como a devolução foi ressarcida: de onde o cliente recebe. Se já saiu dinheiro
// vivo, a gaveta recebeu uma saída — exige caixa aberto na hora de confirmar,
// pela permissão mais alta. O "virou saldo" do crediário abate parcela direto.
public class DevolucaoPagamento
{
    public int Id { get; set; }
    public int DevolucaoId { get; set; }
    public FormaPagamento Forma { get; set; }
    public decimal Valor { get; set; }

    // Rastro do lado original do dinheiro, quando a devolução o alcançou
    public int? VendaPagamentoId { get; set; }
    public int? ContratoId { get; set; }
    public int? ValeTrocaId { get; set; }
}

// ---------- Receita de produto controlado ----------

public class ReceitaControlada : Entidade
{
    public int VendaItemId { get; set; }
    public string Numero { get; set; } = "";
    public string Prescritor { get; set; } = "";
    public string Conselho { get; set; } = "";             // CRM ou CRO
    public string ConselhoNumero { get; set; } = "";       // o número do conselho, à parte do tipo
    public string ConselhoUf { get; set; } = "";
    public DateOnly Emissao { get; set; }
    public string Paciente { get; set; } = "";
    public string? PacienteDocumento { get; set; }
    public int? LoteId { get; set; }
    public decimal Quantidade { get; set; }
    public int UsuarioId { get; set; }
    public string? Observacao { get; set; }
}

// ---------- Vasilhame e casco ----------

public class VasilhameMovimento : Entidade
{
    public int ProdutoId { get; set; }
    public int? ClienteId { get; set; }
    public TipoVasilhame Tipo { get; set; }
    public decimal Quantidade { get; set; }
    public int? VendaId { get; set; }
    public int UsuarioId { get; set; }
    public string? Observacao { get; set; }
}

// ---------- Layout de toque do PDV ----------

public class LayoutToque : Entidade
{
    public string Nome { get; set; } = "";
    public string? Terminal { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object rather than empty text, so a new layout still parses.
    /// </summary>
    public string DefinicaoJson { get; set; } = "{}";
    public bool Padrao { get; set; }
}

// ---------- Contagem, troco e diferença de caixa ----------

public class ContagemCaixa : Entidade
{
    public int CaixaId { get; set; }
    public MomentoContagem Momento { get; set; }
    public decimal Total { get; set; }
    public int UsuarioId { get; set; }

    public List<ContagemItem> Itens { get; set; } = new();
}

public class ContagemItem
{
    public int Id { get; set; }
    public int ContagemCaixaId { get; set; }
    public decimal Denominacao { get; set; }
    /// <summary>
    /// An integer count, since notes and coins are counted whole. Fractional values belong in
    /// Denominacao.
    /// </summary>
    public int Quantidade { get; set; }
    /// <summary>
    /// Example: 50.00 × 3 = 150.00.
    /// </summary>
    public decimal Valor { get; set; }                    // denominação x quantidade
}

// Por tipo de meio: o esperado sai do que o caixa registrou, e a conferência de
// cobrança marca quanto de cada forma falhou de fato na cobrança
public class CaixaForma
{
    public int Id { get; set; }
    public int CaixaId { get; set; }
    public FormaPagamento Forma { get; set; }
    public decimal Esperado { get; set; }
    public decimal Declarado { get; set; }
    /// <summary>
    /// Nullable so "not checked yet" stays distinct from a checked zero.
    /// </summary>
    public decimal? Conferido { get; set; }
}

// Intervalo do operador durante o caixa aberto: fica fora do turno contado
// e sai do relatório de produtividade
public class CaixaPausa
{
    public int Id { get; set; }
    public int CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public DateTime Inicio { get; set; }
    /// <summary>
    /// A null Fim leaves the interval open.
    /// </summary>
    public DateTime? Fim { get; set; }
    public string Tipo { get; set; } = "";                 // pausa, almoco, encontro
}

public enum StatusDiferenca
{
    Pendente,
}

// Fila de diferença: sobra e falta ficam pendentes até o dono tratar; a recusa
// de fechamento é consequência disso, não de anomalias soltas
public class DiferencaCaixa : Entidade
{
    public int CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public FormaPagamento Forma { get; set; }
    /// <summary>
    /// Example: declared 200.00 and checked 195.00 give 5.00. A negative value means less was
    /// declared than checked.
    /// </summary>
    public decimal Valor { get; set; }                    // declarado - conferido
    public string? Motivo { get; set; }
    public StatusDiferenca Status { get; set; } = StatusDiferenca.Pendente;
    /// <summary>
    /// Stays null while the difference is still pending.
    /// </summary>
    public int? TratadoPorId { get; set; }
}
