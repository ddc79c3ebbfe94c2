namespace PrireFen.Dominio;

// Recebimento previsto na agenda.
public class AgendaRecebimento : Entidade
{
    public DateOnly Previsto { get; set; }
}
