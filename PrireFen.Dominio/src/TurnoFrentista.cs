namespace PrireFen.Dominio;

// Turno do frentista na pista; só um aberto por frentista.
public class TurnoFrentista : Entidade
{
    public int FrentistaId { get; set; }
    public DateTime? Fim { get; set; }       // null = turno aberto
}
