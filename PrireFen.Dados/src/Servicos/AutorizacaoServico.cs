using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Valida a permissão de um supervisor — por crachá (leitura no leitor USB de aproximação)
/// ou por senha (digitada caso, para quem esqueceu o crachá) — e registra a autorização
/// para conferência depois. Reaproveita a senha e o hash de crachá que o cadastro de
/// usuário já guarda; não há um segundo cadastro de supervisor para manter em paralelo.
/// </summary>
/// <remarks>
/// Bloqueio por tentativas inválidas (5) por terminal.
/// Em memória por proposta deliberada: evita uma tabela nova só para isso, e basta porque
/// o objetivo é frear tentativa repetida, não fazer auditoria forense.
/// </remarks>
public class AutorizacaoServico
{
    /// <summary>
    /// After 5 consecutive failures the terminal is locked for one minute.
    /// </summary>
    public const int MaxTentativas = 5;
    public static readonly TimeSpan TempoBloqueio = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The key is the terminal name, compared case-insensitively. The state is static, so all
    /// instances in this process share it, and it is lost on restart.
    /// </summary>
    private static readonly Dictionary<string, (int Contagem, DateTime? BloqueadoAte)> Tentativas =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Trava = new();

    /// <summary>Tempo restante de bloqueio para esta chave, ou <c>null</c> se livre.</summary>
    public static TimeSpan? Bloqueio(string chave)
    {
        lock (Trava)
        {
            // An entry that is still counting failures, with no deadline, does not block.
            if (!Tentativas.TryGetValue(chave, out var e) || e.BloqueadoAte is null) return null;
            var resta = e.BloqueadoAte.Value - DateTime.UtcNow;
            // Removing an expired lock restarts the count at zero.
            if (resta <= TimeSpan.Zero) { Tentativas.Remove(chave); return null; }
            return resta;
        }
    }

    private static void ExigirDesbloqueado(string chave)
    {
        // Rounded up, so 0.4 s left is shown as 1 second instead of 0.
        if (Bloqueio(chave) is { } resta)
            throw new RegraNegocioException(
                $"Muitas tentativas inválidas. Aguarde {Math.Ceiling(resta.TotalSeconds):0} segundos para tentar de novo.");
    }

    /// <summary>
    /// Returns a suffix for the error message, starting with a space. For example, after 4 earlier
    /// failures n = 5, the count resets to 0 and the deadline is set.
    /// </summary>
    private static string Falhou(string chave)
    {
        lock (Trava)
        {
            Tentativas.TryGetValue(chave, out var e);
            var n = e.Contagem + 1;
            if (n >= MaxTentativas)
            {
                Tentativas[chave] = (0, DateTime.UtcNow + TempoBloqueio);
                return $" Autorização bloqueada por {TempoBloqueio.TotalMinutes:0} minuto após {MaxTentativas} tentativas inválidas.";
            }
            Tentativas[chave] = (n, null);
            return $" Tentativa {n} de {MaxTentativas}.";
        }
    }

    private static void Sucesso(string chave) { lock (Trava) Tentativas.Remove(chave); }

    /// <summary>
    /// Confere o crachá lido num usuário que pode autorizar. Os crachás são salvos com
    /// salt aleatório (PBKDF2), então não dá para comparar por igualdade — é preciso
    /// varrer: <c>Verify</c> é deliberadamente lento, por isso a checagem de leve
    /// paralelismo só nos usuários que de fato têm crachá e podem autorizar, e o parar
    /// assim que achar.
    /// </summary>
    public Usuario? AutorizarPorCracha(string codigo, string acao, string? detalhes, int? solicitanteId, string terminal,
        string? permissao = null)
    {
        // This is checked before any query, so a locked terminal never reaches hash verification.
        ExigirDesbloqueado(terminal);
        var c = (codigo ?? "").Trim();

        using var db = Banco.Criar();

        Usuario? sup = null;
        // A code shorter than 6 characters is never verified and counts as a failure. The second
        // ToList makes PodeAutorizar, which uses db, run sequentially. Only the hash checks run in
        // parallel. Without AsOrdered, which match is returned is not fixed.
        if (c.Length >= 6)
            sup = db.Usuarios.AsNoTracking().Where(u => u.Ativo && u.CrachaHash != null).ToList()
                    .Where(u => Permissao.PodeAutorizar(db, u, permissao, solicitanteId)).ToList().AsParallel()
                    .FirstOrDefault(u => VerificarHash(c, u.CrachaHash!));

        if (sup is null)
        {
            var falha = Falhou(terminal);
            // The refusal is saved right away because an exception follows. The badge code itself
            // is not logged.
            Auditoria.Registrar(db, solicitanteId, "Autorização recusada", Limitar(acao + " · crachá não reconhecido", 2000));
            db.SaveChanges();
            throw new RegraNegocioException("Crachá não reconhecido ou sem permissão para autorizar." + falha);
        }

        // The counter is cleared only after Registrar's SaveChanges succeeds. If that save throws,
        // the count stays unchanged.
        Registrar(db, sup, acao, detalhes, solicitanteId, "Crachá", terminal);
        Sucesso(terminal);
        return sup;
    }

    /// <summary>Autorização por login e senha de um supervisor (uma consulta só, logo PBKDF2 síncrono).</summary>
    public Usuario? AutorizarPorSenha(string login, string senha, string acao, string? detalhes,
        int? solicitanteId, string terminal, string? permissao = null)
    {
        ExigirDesbloqueado(terminal);
        var l = (login ?? "").Trim().ToLowerInvariant();
        // Blank input is rejected before Falhou, so it uses up no attempts.
        if (l.Length == 0 || string.IsNullOrEmpty(senha))
            throw new RegraNegocioException("Informe o login e a senha do supervisor.");

        using var db = Banco.Criar();

        var sup = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Login == l);
        string? erro = null;
        // One message covers both an unknown login and a wrong password.
        if (sup is null || !VerificarHash(senha, sup.SenhaHash))
            erro = "Login ou senha do supervisor inválidos.";
        else if (!Permissao.PodeAutorizar(db, sup, permissao, solicitanteId))
            erro = $"{sup.Nome} não tem permissão para autorizar (marque \"Pode autorizar\" em Usuários).";

        // A supervisor without permission also counts toward the lock.
        if (erro != null)
        {
            var falha = Falhou(terminal);
            // The typed login is logged, but the password is not.
            Auditoria.Registrar(db, solicitanteId, "Autorização recusada", Limitar(acao + " · senha de supervisor inválida (login " + l + ")", 2000));
            db.SaveChanges();
            throw new RegraNegocioException(erro + falha);
        }

        Registrar(db, sup!, acao, detalhes, solicitanteId, "Senha", terminal);
        Sucesso(terminal);
        return sup!;
    }

    /// <summary>
    /// O próprio operador se autoriza, quando tem permissão para isso; senão devolve <c>null</c>.
    /// </summary>
    public Usuario? AutorizarProprio(int usuarioId, string acao, string? detalhes, string terminal)
    {
        // There is no lock check and no failure count here. When the method returns null, nothing
        // is recorded.
        using var db = Banco.Criar();
        var u = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == usuarioId);
        if (!Supervisor.Pode(u)) return null;

        Registrar(db, u!, acao, detalhes, usuarioId, "Próprio", terminal);
        return u;
    }

    private static void Registrar(AppDbContext db, Usuario sup, string acao, string? detalhes,
        int? solicitanteId, string metodo, string terminal)
    {
        // A blank action is stored as "Autorização". The action, details and terminal are cut to
        // 60, 500 and 60 characters.
        var ac = string.IsNullOrWhiteSpace(acao) ? "Autorização" : acao.Trim();
        db.Autorizacoes.Add(new AutorizacaoSupervisor
        {
            Acao = Limitar(ac, 60),
            Detalhes = string.IsNullOrWhiteSpace(detalhes) ? null : Limitar(detalhes.Trim(), 500),
            SupervisorId = sup.Id,
            SolicitanteId = solicitanteId,
            Metodo = metodo,
            Terminal = Limitar(terminal, 60)
        });
        // Auto-trace: qualquer ação sensível que passa por aqui deixa rastro no Log geral
        // sem precisar duplicar a chamada de Auditoria.Registrar em cada caller.
        Auditoria.Registrar(db, solicitanteId, "Autorização do supervisor",
            $"{ac}{(string.IsNullOrWhiteSpace(detalhes) ? "" : " · " + detalhes!.Trim())} · por {sup.Nome} ({metodo.ToLowerInvariant()})");
        // One SaveChanges commits the authorization and its log entry together.
        db.SaveChanges();
    }

    public List<AutorizacaoSupervisor> Listar(DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        return db.Autorizacoes.AsNoTracking()
            .Where(a => a.CriadoEm >= ini && a.CriadoEm < fim)
            .OrderByDescending(a => a.Id).Take(2000).ToList();
    }

    /// <summary>Confere um valor contra o hash guardado; hash vazio ou em formato inválido não confere.</summary>
    internal static bool VerificarHash(string valor, string hash)
    {
        if (string.IsNullOrEmpty(hash)) return false;
        // Only FormatException is turned into a non-match. Any other exception propagates.
        try { return Senha.Verificar(valor, hash); }
        catch (FormatException) { return false; } // valor que nunca foi hashado (texto puro no banco)
    }

    private static string Limitar(string s, int max) => s.Length <= max ? s : s[..max];
}
