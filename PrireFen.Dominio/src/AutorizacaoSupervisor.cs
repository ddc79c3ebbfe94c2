namespace PrireFen.Dominio;

// Auditoria de autorização de supervisor: quem autorizou (SupervisorId), quem
// era o operador logado na hora (SolicitanteId) e o que foi autorizado.
public class AutorizacaoSupervisor : Entidade
{
    public string Acao { get; set; } = "";
    public string? Detalhes { get; set; }              // texto livre
    public int SupervisorId { get; set; }              // supervisor que autorizou
    /// <summary>
    /// Nullable, so an approval can be recorded with no operator signed in.
    /// </summary>
    public int? SolicitanteId { get; set; }            // operador logado na hora
    public int? LiberacaoId { get; set; }
    public string Metodo { get; set; } = "";
    public string Terminal { get; set; } = "";         // terminal de origem
}
