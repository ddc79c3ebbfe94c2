namespace PrireFen.Dominio;

// Forma de pagamento na venda. Os números seguem o CASE de reembolso de
// CaixaServico.EsperadoPorForma (dinheiro 1, pix 4, fiado 5, vale-troca 6,
// crediário 7, sinal 12) e a migração RecebimentoDevolucao (forma = 9).
public enum FormaPagamento
{
    Dinheiro = 1,
    Debito,
    Credito,
    Pix,
    Fiado,                  // na conta do cliente
    ValeTroca,
    Crediario,
    PagamentoCliente,
    // Abatimento do fiado por devolução (recebimento sem caixa); a migração
    // RecebimentoDevolucao procura forma = 9.
    Devolucao = 9,
    Cartao,
    // Crédito de adiantamento do cliente.
    CreditoCliente,
    Sinal,
    Cheque,
    ChequeVista,
    ChequePreDatado,
    Boleto,
    Convenio,
    ValeCliente,
    Link,                   // link de pagamento
    Misto,                  // mais de uma forma na mesma venda
    Outro,
}

public class VendaPagamento
{
    public int Id { get; set; }
    public int VendaId { get; set; }
    public Venda? Venda { get; set; }
    public FormaPagamento Forma { get; set; }
    public decimal Valor { get; set; }                 // o que quita da venda (saldo devedor)
    /// <summary>
    /// Defaults to a single instalment.
    /// </summary>
    public int Parcelas { get; set; } = 1;

    // Valor recebido e troco (pagamento em dinheiro).
    public decimal? ValorRecebido { get; set; }
    /// <summary>
    /// In a cash payment, change is what was received minus Valor. Valor 37.50 paid with 50 gives
    /// Troco 12.50.
    /// </summary>
    public decimal Troco { get; set; }

    // Bandeira e autorização (pagamento em cartão).
    public string? Bandeira { get; set; }
    public string? Autorizacao { get; set; }

    public int? ValeTrocaId { get; set; }        // uso do vale (FormaPagamento.ValeTroca)
    public int? PedidoPagamentoId { get; set; }
    public int? AdiantamentoId { get; set; }
    public int? ContratoId { get; set; }         // a prazo num contrato
}
