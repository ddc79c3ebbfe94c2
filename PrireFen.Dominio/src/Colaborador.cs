namespace PrireFen.Dominio;

// Colaborador: vendedor, técnico, entregador. Pode estar ligado a um usuário.
public class Colaborador : Entidade
{
    public string? Codigo { get; set; }
    public int? UsuarioId { get; set; }
    public decimal ComissaoPercentual { get; set; }
    public bool Ativo { get; set; } = true;
}
