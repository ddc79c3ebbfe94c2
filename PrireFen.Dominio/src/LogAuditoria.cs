namespace PrireFen.Dominio;

// Trilha de auditoria: quem fez o quê, quando e em qual terminal.
public class LogAuditoria : Entidade
{
    public int? UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }          // o nome na hora do registro
    public string Acao { get; set; } = "";
    public string? Detalhes { get; set; }
    public string Origem { get; set; } = "";          // Desktop, Mobile, Sistema...
    public string? Terminal { get; set; }
}
