using System.ComponentModel.DataAnnotations;

namespace PrireFen.Dominio;

// Parâmetro da loja: chave e valor em texto.
public class Configuracao
{
    [Key]
    public string Chave { get; set; } = "";
    public string? Valor { get; set; }
}
