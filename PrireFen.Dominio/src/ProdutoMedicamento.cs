namespace PrireFen.Dominio;

// Detalhe de medicamento em 1:1 com Produto.
public class ProdutoMedicamento
{
    /// <summary>
    /// There is no Entidade base, so each product has at most one medicine detail row.
    /// </summary>
    public int ProdutoId { get; set; }          // PK e FK ao mesmo tempo (padrão do ProdutoFoto)
    public string? PrincipioAtivo { get; set; }
    public string? Concentracao { get; set; }   // "500mg"
    public string? Forma { get; set; }          // "comprimido revestido", etc.
    public short Classe { get; set; }

    public int? ReferenciaId { get; set; }
    public string? RegistroMs { get; set; }     // número de registro MS
    public decimal? PrecoMaximo { get; set; }   // PMC da tabela CMED/ANVISA
    public bool Controlado { get; set; }
}
