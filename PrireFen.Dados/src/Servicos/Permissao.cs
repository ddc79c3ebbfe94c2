using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Permissão: EXCEÇÃO pessoal → GRUPO (perfil de acesso) → perfil legado.
/// ADMINISTRADOR passa tudo; usuário inativo ou vencido é negado.
/// </summary>
public static class Permissao
{
    /// <summary>
    /// A null ValidoAte never expires; the date is compared with UTC now.
    /// </summary>
    internal static bool Vencido(Usuario u) => u.ValidoAte is { } v && v < DateTime.UtcNow;

    /// <summary>
    /// O nível da pessoa em uma chave: inativo ou vencido → NEGAR; administrador →
    /// LIBERAR; senão vale a exceção pessoal, depois a chave do grupo do
    /// `perfil_acesso_id` (ou o legado do perfil-base do grupo) e, sem grupo, o
    /// legado do perfil do usuário.
    /// </summary>
    public static NivelPermissao Nivel(AppDbContext db, Usuario u, string chave)
    {
        // This check comes before the administrator rule, so an inactive or expired administrator
        // is still denied.
        if (!u.Ativo || Vencido(u)) return NivelPermissao.NEGAR;
        // O DONO do negócio passa tudo.
        if (u.EhAdministrador) return NivelPermissao.LIBERAR;
        // The nullable projection makes a missing row come back as null instead of the enum's
        // default, so an absent exception falls through to the group.
        var ext = db.UsuarioPermissoes.AsNoTracking()
            .Where(p => p.UsuarioId == u.Id && p.Chave == chave)
            .Select(p => (NivelPermissao?)p.Nivel)
            .FirstOrDefault();
        if (ext is null && u.PerfilAcessoId is { } perfilId)
        {
            // Chave cadastrada no grupo conta por ela; chave não cadastrada cai no
            // legado do perfil-base do grupo.
            var doGrupo = db.PerfisAcesso.AsNoTracking().Where(p => p.Id == perfilId)
                .Select(p => new { Base = p.Base,
                    Nivel = p.Permissoes.Where(x => x.Chave == chave).Select(x => (NivelPermissao?)x.Nivel)
                        .FirstOrDefault() })
                .FirstOrDefault();
            // If PerfilAcessoId points to no row, ext stays null and the user's own legacy profile
            // decides.
            if (doGrupo is not null)
                ext = doGrupo.Nivel ?? PermissaoLegado.Nivel(db, doGrupo.Base, u.PodeAutorizar, chave);
        }
        // The single-user shortcut below counts only Ativo, so an expired account still counts as
        // another user.
        var nivel = ext
            ?? PermissaoLegado.Nivel(db, u.Perfil, u.PodeAutorizar, chave);
        // Com um único usuário ativo não há quem autorize: libera.
        if (nivel == NivelPermissao.AUTORIZAR
            && db.Usuarios.Count(x => x.Ativo) == 1) return NivelPermissao.LIBERAR;
        return nivel;
    }

    /// <summary>Para comparações da tela: LIBERAR passa, AUTORIZAR NÃO (a decisão
    /// com autorização é do domínio — `Exigir`/`PodeAutorizar`).</summary>
    public static bool Pode(Usuario u, string chave)
    {
        // This shortcut skips opening a context and gives the same answer Nivel gives for an
        // active, unexpired administrator.
        if (u.Ativo && u.EhAdministrador && !Vencido(u)) return true;
        using var db = Banco.Criar();
        return Nivel(db, u, chave) == NivelPermissao.LIBERAR;
    }

    /// <summary>
    /// A decisão de verdade: LIBERAR passa; AUTORIZAR exige que
    /// <paramref name="autorizadoPorId"/> possa autorizar a chave. Devolve quem
    /// autorizou (null quando o próprio usuário pode), senão lança
    /// <paramref name="mensagem"/>.
    /// </summary>
    public static Usuario? Exigir(AppDbContext db, int usuarioId, string chave,
        int? autorizadoPorId, string mensagem) =>
        Exigir(db, usuarioId, chave, () => autorizadoPorId, mensagem);

    /// <summary>Como o anterior, mas sem autorizador informado consome a
    /// liberação <paramref name="liberacaoId"/> com o hash do gesto.</summary>
    internal static Usuario? Exigir(AppDbContext db, int usuarioId, string chave,
        int? autorizadoPorId, int? liberacaoId, string? hash, string mensagem) =>
        Exigir(db, usuarioId, chave,
            () => autorizadoPorId ?? (liberacaoId is { } lib
                ? LiberacaoServico.Consumir(db, lib, chave, hash!) : null), mensagem);

    /// <summary>O autorizador só é obtido quando o nível é AUTORIZAR.</summary>
    private static Usuario? Exigir(AppDbContext db, int usuarioId, string chave,
        Func<int?> autorizadoPor, string mensagem)
    {
        var u = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == usuarioId)
            ?? throw new RegraNegocioException("Usuário não encontrado.");

        var nivel = Nivel(db, u, chave);
        if (nivel == NivelPermissao.LIBERAR) return null;
        if (nivel == NivelPermissao.AUTORIZAR)
        {
            // The supplier runs only at AUTORIZAR, so a liberação is consumed only when approval
            // is actually required.
            var supId = autorizadoPor();
            if (supId is not null)
            {
                var sup = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == supId);
                // Passing the requester's id lets PodeAutorizar reject self-approval by
                // non-supervisors.
                if (sup is not null && PodeAutorizar(db, sup, chave, usuarioId))
                    return sup;
            }
        }
        // NEGAR, a missing approver and an approver who may not authorize all end in the same
        // exception.
        throw new RegraNegocioException(mensagem);
    }

    /// <summary>Chaves com limite numérico: só o supervisor as autoriza.</summary>
    private static readonly HashSet<string> ComLimite = new()
    {
        Perm.VendaDesconto, Perm.VendaDescontoItem, Perm.CaixaSangria,
    };
    internal static bool PodeAutorizar(AppDbContext db, Usuario sup, string chave,
        int? solicitanteId)
    {
        if (sup is null) return false;
        // A supervisor passes even for limited keys and for their own requests.
        if (Supervisor.Pode(sup)) return true;
        // Fora o supervisor: ninguém autoriza a si mesmo nem chave com limite; quem
        // tem grupo ou exceção pessoal na chave autoriza se tiver LIBERAR nela.
        if (chave is not null
            && sup.Id != solicitanteId
            && !ComLimite.Contains(chave)
            && (sup.PerfilAcessoId is not null
                || db.UsuarioPermissoes.Any(p => p.UsuarioId == sup.Id && p.Chave == chave)))
            return Nivel(db, sup, chave) == NivelPermissao.LIBERAR;
        // A non-supervisor with neither a group nor a personal exception on the key never
        // authorizes, whatever their legacy profile.
        return false;
    }

    /// <summary>
    /// Os limites numéricos que valem para o usuário: o do PERFIL prevalece quando
    /// é maior que zero (0/NULL = segue a loja); fora disso cai na loja.
    /// Supervisor passa todos.
    /// </summary>
    public static (decimal DescontoItem, decimal DescontoVenda, decimal Sangria, decimal Devolucao)
        Limites(AppDbContext db, Usuario u)
    {
        if (Supervisor.Pode(u))
            return (100, 100, decimal.MaxValue, decimal.MaxValue);
        var r = PdvRegras.Ler(db);
        // With no group, or a missing group row, c is null and every limit falls back to the
        // store; returns fall back to 0.
        var c = u.PerfilAcessoId is { } id ? db.PerfisAcesso.AsNoTracking().FirstOrDefault(x => x.Id == id) : null;
        // For example, a group DescontoItemMax of 15 gives 15, while 0 or null gives the store's
        // DescontoMaxPercentual.
        static decimal Ou(decimal? doPerfil, decimal daLoja) =>
            doPerfil is > 0 ? doPerfil.Value : daLoja;
        return (Ou(c?.DescontoItemMax, r.DescontoMaxPercentual),     // hoje o mesmo de loja
                Ou(c?.DescontoVendaMax, r.DescontoMaxPercentual),    // hoje o mesmo de loja
                Ou(c?.SangriaMax, r.SangriaMaxSemSupervisor),
                Ou(c?.DevolucaoMax, 0));
    }
}
