namespace PrireFen.Dominio;

// Fechamento diário do LMC (livro de movimentação de combustíveis), por
// produto e data.
public class LmcFechamento : Entidade
{
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public DateOnly Data { get; set; }
    public decimal EstoqueAbertura { get; set; }
    public decimal VolumeRecebido { get; set; }
    public decimal VolumeVendido { get; set; }
    public decimal EstoqueEscritural { get; set; }
    public decimal EstoqueFechamento { get; set; }
    /// <summary>
    /// Book stock minus measured closing stock. Opening 4000 plus 2000 received minus 1000 sold
    /// gives 5000 book; measured 4980 gives +20, a loss.
    /// </summary>
    public decimal PerdasSobras { get; set; }   // + perda, – sobra
    public bool Fechado { get; set; }
    public int UsuarioId { get; set; }
    public string? Observacao { get; set; }

    /// <summary>O estoque de abertura foi informado.</summary>
    public bool AberturaCompleta { get; set; } = true;
}
