namespace PrireFen.Dominio;

// Gravidade do alerta (gravada como número).
public enum GravidadeAlerta
{
}

// Alerta da loja gerado pelas rotinas. Só um aberto por chave; resolvido, a chave pode voltar.
public class Alerta : Entidade
{
    public string Chave { get; set; } = "";
    public string Tipo { get; set; } = "";
    public GravidadeAlerta Gravidade { get; set; }
    public string Titulo { get; set; } = "";
    public string? Detalhe { get; set; }
    public string? Pagina { get; set; }               // página que resolve o alerta
    public string? Permissao { get; set; }            // quem pode ver
    public DateTime? ResolvidoEm { get; set; }
}
