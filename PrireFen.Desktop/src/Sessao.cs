using System;
using PrireFen.Dados;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>Usuário logado na sessão atual.</summary>
public static class Sessao
{
    public static Usuario? Usuario { get; set; }

    /// <summary>
    /// Throws when no user is logged in. Read Usuario when an absent user is acceptable.
    /// </summary>
    public static Usuario Atual => Usuario ?? throw new InvalidOperationException("Nenhum usuário logado.");

    public static int UsuarioId => Atual.Id;

    /// <summary>
    /// False when nobody is logged in.
    /// </summary>
    public static bool EhAdministrador => Usuario?.EhAdministrador == true;

    /// <summary>Operador do caixa: só atende vendas e controle do caixa.</summary>
    public static bool EhCaixa => Usuario?.EhCaixa == true;

    /// <summary>Gestão completa: cadastros, compras e relatórios (tudo, exceto o perfil Caixa).</summary>
    public static bool PodeGerenciar => Usuario is not null && !Usuario.EhCaixa;

    /// <summary>
    /// Also throws when no user is logged in, because PodeGerenciar is false then.
    /// </summary>
    public static void ExigirGestao()
    {
        if (!PodeGerenciar)
            throw new RegraNegocioException("Esta função não está disponível para o perfil Caixa.");
    }

    /// <summary>Nome deste terminal — estampado nas vendas e comandas.</summary>
    public static string Terminal => Banco.Terminal;

    public static void ExigirAdministrador()
    {
        if (!EhAdministrador)
            throw new RegraNegocioException("Esta função é exclusiva de administradores.");
    }
}
