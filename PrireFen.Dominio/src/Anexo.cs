namespace PrireFen.Dominio;

// Arquivo anexado a um registro qualquer (Entidade + EntidadeId).
public class Anexo : Entidade
{
    public string Entidade { get; set; } = "";        // nome do registro, ex.: "os"
    public int EntidadeId { get; set; }
    public string Tipo { get; set; } = "";
    public string Sha256 { get; set; } = "";          // hexadecimal
}
