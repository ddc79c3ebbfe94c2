namespace PrireFen.Dominio;

// Catálogo veicular: em quais veículos o produto se aplica.
public class AplicacaoVeicular : Entidade
{
    public int ProdutoId { get; set; }
    public string Montadora { get; set; } = "";
    public string Modelo { get; set; } = "";
    /// <summary>
    /// A null AnoInicial or AnoFinal leaves that end of the year range open.
    /// </summary>
    public int? AnoInicial { get; set; }
    public int? AnoFinal { get; set; }
    public string? Motor { get; set; }
    public string? Observacao { get; set; }
    public bool Confirmada { get; set; }
}
