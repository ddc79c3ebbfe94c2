using System.Windows;
using PrireFen.Desktop.Views;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>
/// Pede a substituição de um supervisor para uma ação restrita. Retorna o Id
/// do supervisor que autorizou, ou <c>null</c> se cancelado/negado. Um
/// supervisor logado autoriza a própria ação sem abrir o pedido.
/// </summary>
public static class Autorizacao
{
    /// <summary>Use a variante que nomeia a permissão analisada.</summary>
    [Obsolete("Use SolicitarPermissao(new PermissaoChave(Perm.X), acao, detalhes).", error: true)]
    public static int? Solicitar(string acao, string? detalhes = null)
        => null;

    /// <summary>Pede aprovação de <paramref name="permissao"/> e nomeia quem avaliou.</summary>
    public static int? SolicitarPermissao(PermissaoChave permissao, string acao, string? detalhes = null)
    {
        // Without a running WPF application no window can be shown, so the request counts as not
        // authorized.
        if (Application.Current is not { } app)
            return null;

        // The window must open on the UI thread; calls from other threads are sent there and block
        // until it answers.
        if (!app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() => SolicitarPermissao(permissao, acao, detalhes));

        try
        {
            var usuario = Sessao.Usuario;
            // Only users with an access profile are checked; a Negado level throws, which the
            // catch below turns into an error dialog and null.
            if (usuario is { PerfilAcessoId: { } } && Negado(usuario, permissao))
                throw new RegraNegocioException($"Seu perfil não permite esta ação: {acao}.");

            if (usuario is { } atual && Supervisor.Pode(usuario))
            {
                // O supervisor carrega a Permissao: à própria ação, vale a dele.
                var proprio = new AutorizacaoServico().AutorizarProprio(atual.Id, acao, detalhes, Sessao.Terminal);
                // A null result falls through to the supervisor request window.
                if (proprio is not null)
                    return proprio.Id;
            }

            return PdvAutorizacaoWindow.Pedir(permissao, acao, detalhes);
        }
        catch (Exception ex)
        {
            Dialogo.Erro(ex);
            return null;
        }
    }

    /// <summary>Nível de acesso do usuário na <paramref name="permissao"/>.</summary>
    public static NivelPermissao Nivel(PermissaoChave permissao)
    {
        var usuario = Sessao.Usuario;
        if (usuario is null)
            return NivelPermissao.NEGAR;

        using var banco = Banco.Criar();
        return Dados.Servicos.Permissao.Nivel(banco, usuario, permissao.Valor);
    }

    private static bool Negado(Usuario u, PermissaoChave permissao)
    {
        using var banco = Banco.Criar();
        return Dados.Servicos.Permissao.Nivel(banco, u, permissao.Valor) == NivelPermissao.NEGAR;
    }
}
