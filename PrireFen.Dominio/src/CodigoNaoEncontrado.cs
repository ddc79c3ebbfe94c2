namespace PrireFen.Dominio;

// Registro de código buscado sem resultado. Sem índice único em Codigo; Vezes
// agrega as repetições.
public class CodigoNaoEncontrado
{
    public int Id { get; set; }
    public string Codigo { get; set; } = "";     // código digitado
    /// <summary>
    /// A repeated miss increments this count instead of adding a row; UltimoEm holds the latest
    /// time.
    /// </summary>
    public int Vezes { get; set; }
    public DateTime UltimoEm { get; set; }
    public string? Origem { get; set; }
    public decimal? PrecoPraticado { get; set; }
    public DateTime? ResolvidoEm { get; set; }
    public int? ProdutoId { get; set; }
}
