using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Os níveis fixos dos perfis legados: valem para o usuário sem grupo e, no
/// grupo, para a chave que ele não cadastrou (pelo perfil-base do grupo).
/// </summary>
internal static class PermissaoLegado
{
    /// <summary>O DONO passa tudo; o Gerente quase tudo; o Caixa pode operar.</summary>
    internal static NivelPermissao Nivel(AppDbContext db, PerfilUsuario perfil, bool podeAutorizar, string chave)
    {
        // This comes first, so an administrator profile passes even keys missing from Perm.
        if (perfil == PerfilUsuario.Administrador) return NivelPermissao.LIBERAR;
        // These checks take precedence over the later sets, so a Gerente is denied these keys as
        // well.
        if (Administrador.Contains(chave)) return NivelPermissao.NEGAR;
        // "Liberação: Aprovar" só para quem pode autorizar.
        if (chave == Perm.LiberacaoAprovar) return podeAutorizar ? NivelPermissao.LIBERAR : NivelPermissao.NEGAR;
        // Only CAIXA is denied here; any other non-admin profile gets LIBERAR.
        if (Gestao.Contains(chave)) return perfil == PerfilUsuario.Caixa ? NivelPermissao.NEGAR : NivelPermissao.LIBERAR;
        if (Supervisionado.Contains(chave))
            return podeAutorizar ? NivelPermissao.LIBERAR : NivelPermissao.AUTORIZAR;
        // Cancelar item: pede supervisor só quando a regra do PDV o exige.
        if (chave == Perm.VendaCancelarItem)
            return podeAutorizar || !PdvRegras.Ler(db).ExigirSupervisorCancelarItem
                ? NivelPermissao.LIBERAR : NivelPermissao.AUTORIZAR;
        // Keys not declared in Perm are denied. Declared keys outside every set pass for any
        // non-admin profile.
        if (!Perm.Todas.Contains(chave)) return NivelPermissao.NEGAR;
        return NivelPermissao.LIBERAR;
    }

    // Só o administrador
    private static readonly HashSet<string> Administrador = new()
    {
        Perm.RelatorioVer, Perm.UsuarioGerir, Perm.ConfigEditar, Perm.BackupGerir,
    };

    // Gestão: negada ao caixa
    private static readonly HashSet<string> Gestao = new()
    {
        Perm.ProdutoEditar, Perm.ProdutoCusto, Perm.PrecoAlterar, Perm.PromocaoEditar,
        Perm.EstoqueMovimentar, Perm.EstoqueInventario, Perm.CompraEditar, Perm.CompraReceber,
        Perm.FinanceiroVer, Perm.FinanceiroEditar, Perm.CaixaConferir, Perm.ComissaoTodos,
        Perm.AlertaVer,
    };

    // Quem pode autorizar libera; quem não pode pede autorização
    private static readonly HashSet<string> Supervisionado = new()
    {
        Perm.VendaPreco, Perm.VendaCancelar, Perm.VendaDevolver, Perm.VendaSemSaldo,
        Perm.VendaCredito, Perm.CaixaGaveta, Perm.CreditoRenegociar, Perm.CompraAprovar,
        Perm.PedidoCancelarEnviado, Perm.PedidoTaxa, Perm.PedidoEstornar, Perm.PedidoReabrir,
        Perm.DispositivoAcionar, Perm.PostoAfericao, Perm.PostoCancelar,
    };
}
