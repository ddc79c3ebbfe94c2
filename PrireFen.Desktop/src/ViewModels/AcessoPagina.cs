namespace PrireFen.Desktop.ViewModels;

/// <summary>Quem enxerga uma aba do menu, pelo perfil da sessão.</summary>
public enum AcessoPagina
{
    /// <summary>Qualquer usuário logado, inclusive o perfil Caixa.</summary>
    Todos,

    /// <summary>Gestão: todos os perfis, menos o Caixa.</summary>
    Gestao,

    /// <summary>Só administradores.</summary>
    Administrador
}
