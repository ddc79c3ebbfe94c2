namespace PrireFen.Dominio;

// Classe base. Toda entidade tem ID e carimbo de criação e de última alteração.

public abstract class Entidade
{
    public int Id { get; set; }
    /// <summary>
    /// Stamped in UTC when the object is built. AtualizadoEm stays null until someone sets it.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
    public DateTime? AtualizadoEm { get; set; }
}
