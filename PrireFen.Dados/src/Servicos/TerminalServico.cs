/*
 * Tracks by name the computers that share the database. Batimento creates or locks the computer's
 * row and records the database time, client version, machine name, clock difference and open cash
 * register. It also warns when another machine has used the same name recently. Situacao and
 * NomeDeOutroDesligado count a computer as on while its last heartbeat is younger than Ligado,
 * always measured with the database clock. Renomear moves a name across the related tables in one
 * locked transaction, then writes the local configuration and restores it if the commit fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PrireFen.Dominio;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace PrireFen.Dados.Servicos;

public sealed record SituacaoTerminal(TerminalLoja Terminal, bool Ligado, string? Operador)
{
    public bool EsteComputador => string.Equals(Terminal.Nome, Banco.Terminal, StringComparison.OrdinalIgnoreCase);
}

public static class TerminalServico
{
    /// <summary>
    /// Key inside the DetalhesJson object where Batimento keeps the machine name of the last
    /// heartbeat.
    /// </summary>
    private const string ChaveMaquina = "maquina";

    /// <summary>
    /// A heartbeat less than three minutes old, by the database clock, means the computer is on.
    /// </summary>
    public static readonly TimeSpan Ligado = TimeSpan.FromMinutes(3);

    /// <summary>Anuncia o relógio e a máquina ao banco. Devolve o aviso de máquina DUPLICADA, ou null.</summary>
    public static string? Batimento(int? usuarioId = null)
        => Batimento(Banco.Terminal, Environment.MachineName, usuarioId);

    internal static string? Batimento(string nome, string maquina, int? usuarioId)
    {
        using var contexto = Banco.Criar();
        using var trx = contexto.Database.BeginTransaction();

        // Creates the row on first use with the last heartbeat at PostgreSQL's 'epoch', so a new
        // name reads as off. An existing row is left untouched.
        contexto.Database.ExecuteSql($@"INSERT INTO terminais (nome, versao, ultimo_batimento, pendentes_informadas, pendentes_valor, diferenca_relogio_seg, preferencial, criado_em)
VALUES ({nome}, {Banco.VersaoCliente}, 'epoch', 0, 0, 0, false, now()) ON CONFLICT (nome) DO NOTHING");

        // FOR UPDATE locks the row until commit, so two heartbeats for one name run in turn and
        // the second sees the machine written by the first.
        var linha = contexto.Terminais
            .FromSql($"SELECT * FROM terminais WHERE nome = {nome} FOR UPDATE").AsEnumerable().Single();

        var agora = AgoraDoBanco(contexto);
        var campos = Detalhes(linha.DetalhesJson);
        var outra = (string?)campos[ChaveMaquina];
        /* Só avisa com o outro computador ainda ligado. */
        var conflito = outra is not null
                       && !string.Equals(outra, maquina, StringComparison.OrdinalIgnoreCase)
                       && agora - linha.UltimoBatimento < Ligado;

        // Overwritten even on conflict, so two machines sharing a name keep replacing each other
        // and each heartbeat warns again. For example, CAIXA-2 beating one minute earlier warns;
        // five minutes earlier it does not.
        campos[ChaveMaquina] = maquina;
        linha.DetalhesJson = campos.ToJsonString();
        linha.Versao = Banco.VersaoCliente;
        linha.UltimoBatimento = agora;
        // Local UTC minus database time, positive when this clock is ahead: 90 seconds ahead gives
        // 90. The clamp to ±365 days keeps the int cast in range.
        linha.DiferencaRelogioSeg = (int)Math.Clamp((DateTime.UtcNow - agora).TotalSeconds, -31_536_000d, 31_536_000d);
        // Only a register that is neither closed nor suspended counts; null when there is none.
        linha.CaixaId = contexto.Caixas.AsNoTracking()
            .Where(c => c.Terminal == nome && c.FechadoEm == null && c.SuspensoEm == null)
            .Select(c => (int?)c.Id).FirstOrDefault();
        // Without a user, the last recorded user stays in place.
        if (usuarioId is not null) linha.UsuarioId = usuarioId;

        contexto.SaveChanges();
        trx.Commit();

        return conflito
            ? $"Outro computador ({outra}) também está usando o nome \"{nome}\". Dê um nome " +
              $"diferente a um deles: o caixa, a gaveta e a impressora são ligados a este nome."
            : null;
    }

    public static List<TerminalLoja> Listar()
    {
        using var contexto = Banco.Criar();
        return contexto.Terminais.AsNoTracking().OrderBy(t => t.Nome).ToList();
    }

    /// <summary>
    /// Here any register not closed counts, including suspended ones. Grouping happens in memory
    /// and ignores case.
    /// </summary>
    public static List<SituacaoTerminal> Situacao()
    {
        using var contexto = Banco.Criar();
        var agora = AgoraDoBanco(contexto);

        var abertos = contexto.Caixas.AsNoTracking().Where(c => c.FechadoEm == null).OrderBy(c => c.Id)
            .Select(c => new { c.Terminal, Operador = c.UsuarioAbertura.Nome })
            .ToList()
            .GroupBy(c => c.Terminal, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()) // Ids sobem: o mais novo vence
            .ToDictionary(c => c.Terminal, c => c.Operador, StringComparer.OrdinalIgnoreCase);

        // A computer with no open register gets a null Operador.
        return contexto.Terminais.AsNoTracking().OrderBy(t => t.Nome).ToList()
            .Select(t => new SituacaoTerminal(t, agora - t.UltimoBatimento < Ligado, abertos.GetValueOrDefault(t.Nome)))
            .ToList();
    }

    /// <summary>
    /// True only for a stored name, other than this computer's (trimmed, case ignored), whose last
    /// heartbeat is at least Ligado old. Null input becomes an empty string.
    /// </summary>
    public static bool NomeDeOutroDesligado(string nome)
    {
        var n = (nome ?? "").Trim().ToLower();
        if (n == Banco.Terminal.ToLower()) return false;

        using var contexto = Banco.Criar();
        var t = contexto.Terminais.AsNoTracking().FirstOrDefault(t => t.Nome.ToLower() == n);
        return t is not null && AgoraDoBanco(contexto) - t.UltimoBatimento >= Ligado;
    }

    public static void Renomear(string novoNome, int usuarioId, bool assumirNome = false)
        => Renomear(Banco.Terminal, novoNome, usuarioId, assumirNome, nome =>
        {
            // Stores the new name as TerminalId on a clone of the current configuration.
            var config = Banco.Config.Clonar(); config.TerminalId = nome; Banco.SalvarConfig(config);
        });

    internal static void Renomear(string atual, string novoNome, int usuarioId, bool assumirNome, Action<string> gravarConfig)
    {
        var novo = (novoNome ?? "").Trim();
        if (novo.Length is < 1 or > 60) throw new RegraNegocioException("O nome do computador deve ter de 1 a 60 caracteres.");
        if (novo.Any(char.IsControl)) throw new RegraNegocioException("O nome do computador tem caracteres inválidos.");
        // Only an exact match returns early; a change of letter case goes on.
        if (novo == atual) return;

        /* Mesmo nome com outra grafia: só a caixa muda, não há conflito com outra linha. */
        var soMudaMaiusculas = string.Equals(novo, atual, StringComparison.OrdinalIgnoreCase);

        using var contexto = Banco.Criar();
        using var trx = contexto.Database.BeginTransaction();

        // SHARE ROW EXCLUSIVE conflicts with itself and with inserts and updates. Until commit, no
        // session can open a register or write a terminal row, so the checks below stay valid.
        contexto.Database.ExecuteSqlRaw(
            "LOCK TABLE caixas IN SHARE ROW EXCLUSIVE MODE; LOCK TABLE terminais IN SHARE ROW EXCLUSIVE MODE;");

        var autor = contexto.Usuarios.AsNoTracking().FirstOrDefault(u => u.Id == usuarioId);
        if (autor is null || !autor.Ativo || !autor.EhAdministrador)
            throw new RegraNegocioException("Somente administradores podem mudar o nome do computador.");

        // Suspended registers also block, since CaixaAberto only looks at FechadoEm.
        if (CaixaAberto(contexto, atual))
            throw new RegraNegocioException(
                "Feche o caixa deste computador antes de mudar o nome (caixa suspenso também precisa ser fechado).");

        if (!soMudaMaiusculas)
        {
            if (CaixaAberto(contexto, novo))
                throw new RegraNegocioException($"Há um caixa aberto com o nome \"{novo}\". Escolha outro nome ou feche esse caixa.");

            var conflito = contexto.Terminais.AsNoTracking().FirstOrDefault(t => t.Nome.ToLower() == novo.ToLower());
            if (conflito is not null)
            {
                // A name in use within Ligado is refused. An idle one needs assumirNome, and its
                // row is then deleted so the rename does not collide with it.
                if (AgoraDoBanco(contexto) - conflito.UltimoBatimento < Ligado)
                    throw new RegraNegocioException($"O nome \"{novo}\" está em uso agora por outro computador. Escolha outro nome.");
                if (!assumirNome)
                    throw new RegraNegocioException($"O nome \"{novo}\" já foi usado por outro computador. Se este computador substitui aquele, confirme para assumir o nome.");
                contexto.Database.ExecuteSql($"DELETE FROM terminais WHERE id = {conflito.Id}");
            }
        }

        // Links match the old name ignoring case, and for the first two tables also surrounding
        // spaces.
        var antigoMinusculo = atual.ToLower();
        contexto.Database.ExecuteSql($"UPDATE dispositivos SET terminal = {novo} WHERE lower(btrim(terminal)) = {antigoMinusculo}");
        contexto.Database.ExecuteSql($"UPDATE estacoes_preparo SET terminal = {novo} WHERE lower(btrim(terminal)) = {antigoMinusculo}");
        contexto.Database.ExecuteSql($"UPDATE layouts_toque SET terminal = {novo} WHERE lower(terminal) = {antigoMinusculo}");
        contexto.Database.ExecuteSql($"UPDATE dispositivos_app SET terminal = {novo} WHERE lower(terminal) = {antigoMinusculo}");
        contexto.Database.ExecuteSql($"UPDATE ambientes SET terminal_conta = {novo} WHERE lower(terminal_conta) = {antigoMinusculo}");
        // Only tickets still being prepared follow the new name.
        contexto.Database.ExecuteSql($"UPDATE tickets_preparo SET terminal = {novo} WHERE lower(terminal) = {antigoMinusculo} AND status = {StatusTicket.Preparando}");
        contexto.Database.ExecuteSql($"UPDATE configuracoes SET valor = {novo} WHERE chave = {"mobile.computador"} AND lower(valor) = {antigoMinusculo}");
        // The computer's own row is matched by its exact current name.
        contexto.Database.ExecuteSql($"UPDATE terminais SET nome = {novo}, atualizado_em = now() WHERE nome = {atual}");

        Auditoria.Registrar(contexto, usuarioId, "Nome do computador alterado", $"{atual} → {novo}", "Desktop");

        contexto.SaveChanges();
        // Written before commit: if this throws, the transaction is disposed uncommitted and rolls
        // back.
        gravarConfig(novo);
        try
        {
            trx.Commit();
        }
        catch
        {
            // Se o commit falhar, a configuração local volta ao nome antigo.
            gravarConfig(atual);
            throw;
        }
    }

    private static bool CaixaAberto(AppDbContext db, string terminal)
        => db.Caixas.AsNoTracking().Any(c => c.FechadoEm == null && c.Terminal.ToLower() == terminal.ToLower());

    /// <summary>
    /// clock_timestamp gives the real current time even inside a transaction. The "Value" alias is
    /// the column name EF reads for a scalar query.
    /// </summary>
    private static DateTime AgoraDoBanco(AppDbContext db)
        => db.Database.SqlQuery<DateTime>($"SELECT clock_timestamp() AS \"Value\"").Single();

    /// <summary>
    /// Empty, malformed or non-object JSON such as an array or null all give an empty object, so
    /// the next heartbeat rewrites DetalhesJson cleanly.
    /// </summary>
    private static JsonObject Detalhes(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
