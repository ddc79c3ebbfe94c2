/*
 * Label template that defaults to "A4" output with one column. Its layout is kept in
 * DefinicaoJson, which starts as an empty JSON object.
 */
namespace PrireFen.Dominio;

// Modelo de etiqueta.
public class ModeloEtiqueta : Entidade
{
    public string Nome { get; set; } = "";
    public string Saida { get; set; } = "A4";
    public decimal LarguraMm { get; set; }
    public decimal AlturaMm { get; set; }
    public int Colunas { get; set; } = 1;
    public string DefinicaoJson { get; set; } = "{}";
    public bool Padrao { get; set; }
}
