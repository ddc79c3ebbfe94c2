namespace PrireFen.Dominio;

// Perfil legado do usuário. Os números vão no banco (perfil = 1 é o administrador) e são a
// base dos perfis de acesso.
public enum PerfilUsuario
{
    Administrador = 1,
    Operador = 2,
    Caixa = 3,
}

// Quem entra no sistema, pelo computador ou pelo celular.
public class Usuario : Entidade
{
    public string Nome { get; set; } = "";
    public string Login { get; set; } = "";           // minúsculo, sem espaços
    public string SenhaHash { get; set; } = "";
    public PerfilUsuario Perfil { get; set; }
    public bool Ativo { get; set; } = true;
    public bool AcessoMobile { get; set; }
    public bool PodeAutorizar { get; set; }           // supervisor
    public string? CrachaHash { get; set; }           // null = sem crachá
    public string? PinHash { get; set; }
    public DateTime? ValidoAte { get; set; }          // null = não vence
    public int? PerfilAcessoId { get; set; }          // grupo de permissões; null = perfil legado
    public DateTime? UltimoAcesso { get; set; }

    public bool EhAdministrador => Perfil == PerfilUsuario.Administrador;
    public bool EhCaixa => Perfil == PerfilUsuario.Caixa;

    public string PerfilTexto => Perfil switch
    {
        PerfilUsuario.Administrador => "Administrador",
        PerfilUsuario.Caixa => "Caixa",
        _ => "Operador",
    };
}
