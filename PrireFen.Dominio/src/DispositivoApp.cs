namespace PrireFen.Dominio;

// Celular ou tablet pareado com a loja. Só o hash do token e do código de pareamento fica aqui.
public class DispositivoApp : Entidade
{
    public string? TokenHash { get; set; }
    public string? CodigoPareamentoHash { get; set; }
    public string? Terminal { get; set; }
}

// Sessão aberta pelo celular.
public class SessaoMobile : Entidade
{
    public int UsuarioId { get; set; }
    public string TokenHash { get; set; } = "";
    public string? Ip { get; set; }
}
