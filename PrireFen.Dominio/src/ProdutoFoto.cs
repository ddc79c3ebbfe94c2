namespace PrireFen.Dominio;

// Foto do produto, em entidade própria para não pesar a listagem.
public class ProdutoFoto
{
    public int ProdutoId { get; set; }   // PK e FK ao mesmo tempo (1:1)
    /// <summary>
    /// The whole image is held in one byte array.
    /// </summary>
    public byte[] Dados { get; set; } = [];
    public string ContentType { get; set; } = "image/jpeg";
    public DateTime AtualizadaEm { get; set; } = DateTime.UtcNow;
}
