namespace PrireFen.Dominio;

/// <summary>
/// One settlement of a Titulo. A title can have several, listed in Titulo.Baixas. A reversed
/// settlement keeps its row, marked by Estornada and EstornadaEm.
/// </summary>
public class BaixaTitulo : Entidade
{
    public int TituloId { get; set; }
    public Titulo? Titulo { get; set; }
    public DateOnly Data { get; set; }
    public decimal Valor { get; set; }
    public decimal Juros { get; set; }
    public decimal Desconto { get; set; }
    public FormaPagamento Forma { get; set; } = FormaPagamento.Dinheiro;
    public int? ContaFinanceiraId { get; set; }
    public ContaFinanceira? ContaFinanceira { get; set; }
    public int UsuarioId { get; set; }
    public bool Estornada { get; set; }
    public DateTime? EstornadaEm { get; set; }
    public string? Observacao { get; set; }

    // Caixa em que o operador recebeu.
    public int? CaixaId { get; set; }

    // Recibo atrelado à baixa.
    public int? ReciboId { get; set; }

    // Multa aplicada nesta baixa.
    public decimal Multa { get; set; }

    // Autorização do cartão informada pelo operador ao receber o título.
    public string? Autorizacao { get; set; }
}
