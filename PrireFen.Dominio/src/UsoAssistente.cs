namespace PrireFen.Dominio;

// Uso do assistente de IA por usuário: tokens e custo estimado.
public class UsoAssistente : Entidade
{
    public int UsuarioId { get; set; }
    public int TokensEntrada { get; set; }
    public int TokensSaida { get; set; }
    public decimal CustoEstimado { get; set; }
    public string Modelo { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a failed call must set it to false explicitly.
    /// </summary>
    public bool Sucesso { get; set; } = true;
    public string? Pergunta { get; set; }
}
