/*
 * Runs the schema upgrade of the PostgreSQL database when the program starts, and uses session
 * advisory locks and a version trigger on the critical tables to coordinate several computers.
 * Inicializar takes the advisory lock keyed by Migracao and checks the client and schema versions.
 * It then repairs a version lock left by an interrupted run, and either creates the tables on an
 * empty database or calls Atualizar. Atualizar asks for confirmation, notifies the other clients,
 * waits for the Uso lock, switches the trigger function to maintenance mode, writes and verifies a
 * backup, and then migrates under a lock timeout. On failure, VoltarAoQueEra tries to restore the
 * earlier trigger state through the same connection or a new one; on success, the balances are
 * checked and the normal trigger comes back. Every step shares one unpooled connection, and its
 * session settings and advisory locks must last until the end.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Dados;

/// <summary>
/// Atualização do banco de dados quando o programa traz mudanças na estrutura.
/// O processo para as vendas, tira a cópia de segurança, aplica as mudanças e confere os saldos.
/// </summary>
public static class ManutencaoBanco
{
    /// <summary>
    /// First key of every two-key advisory lock taken here. Tentar passes it together with Migracao
    /// or Uso, and TemVez and QuemSegura match it against pg_locks.classid.
    /// </summary>
    internal const int Classe = 5_720_899;
    /// <summary>
    /// Second lock key: the session holding it is the one allowed to prepare or update the
    /// database. Inicializar holds it for its whole run, and TemVez checks it to find out who has
    /// the turn.
    /// </summary>
    internal const int Migracao = 1;
    /// <summary>
    /// Uso is also the minimum obveria.versao in FuncaoManutencao, matching the literal 2 in
    /// SqlTravaVersao. Changing it changes both.
    /// </summary>
    internal const int Uso = 2;
    /// <summary>
    /// Suffix of migration ids. RecuperarTravaInterrompida treats any applied migration ending in
    /// it as the sign that the normal version lock belongs in the database.
    /// </summary>
    private const string Fase2 = "_Fase2";
    /// <summary>
    /// Tables that get the tg_exigir_versao trigger through PorTabela, which skips any name not yet
    /// present in the current schema.
    /// </summary>
    internal static readonly string[] TabelasCriticas =
    [
        "caixas", "produtos", "vendas", "movimentos_estoque", "lancamentos_caixa", "recebimentos",
        "pedidos", "pedido_itens", "titulos", "baixas_titulo", "devolucoes", "clientes",
        "depositos", "saldos_deposito", "transferencias_estoque", "lotes", "inventarios", "inventario_itens",
        "contas_financeiras", "movimentos_financeiros", "vales_troca",
        "tanques", "bicos", "abastecimentos", "medicoes_tanque", "lmc_fechamentos",
    ];

    /// <summary>
    /// Outcome of VoltarAoQueEra. Desfeita means no migration went in, Parcial means some did, and
    /// Concluida means all did. OutroAtualizando means another session holds the Migracao lock, and
    /// SemConfirmar means the deadline passed before the state could be checked.
    /// </summary>
    private enum Volta { Desfeita, Parcial, Concluida, OutroAtualizando, SemConfirmar }

    /// <summary>
    /// Start of the application_name that Descrever expects from this program's connections; it is
    /// followed by " - " and the computer name.
    /// </summary>
    internal const string PrefixoAplicacao = "Obveria Commerce ";
    /// <summary>O programa do cliente é antigo demais para o banco da loja. Aparece no código da falha.</summary>
    public const string ErroVersao = "WC001";
    /// <summary>
    /// SQLSTATE that the maintenance-mode function raises for current clients. EmModoManutencao and
    /// ReinstalarTrava detect maintenance mode by finding it in the function source.
    /// </summary>
    public const string ErroManutencao = "WC002";
    /// <summary>
    /// Key in configuracoes whose value CompararMinima parses as a Version and compares with
    /// Banco.VersaoCliente.
    /// </summary>
    public const string ChaveVersaoMinima = "schema.versao_minima_cliente";

    /// <summary>
    /// MensagemFalha shows this text in place of the server message when the base error is SQLSTATE
    /// 55P03 (lock not available).
    /// </summary>
    private const string CausaOcupada = "outro programa (um relatório ou um backup) está usando as tabelas. Espere terminar, ou feche o programa nos outros computadores, e tente de novo.";
    /// <summary>
    /// Trigger function that returns NULL, which a statement-level BEFORE trigger ignores, so every
    /// write goes through. RemoverTrava installs it first, so any trigger it can't drop yet stops
    /// blocking at once.
    /// </summary>
    private const string FuncaoLivre =
        "CREATE OR REPLACE FUNCTION obveria_exigir_versao() RETURNS trigger LANGUAGE plpgsql AS $f$ BEGIN RETURN NULL; END $f$;";

    /// <summary>Acerta o saldo do depósito padrão de cada produto cuja soma dos depósitos difere do estoque.</summary>
    private const string SqlRepararDepositos = """
        CREATE OR REPLACE FUNCTION pg_temp.obveria_reparar_depositos() RETURNS int LANGUAGE plpgsql AS $f$
        DECLARE id_padrao int; r record; o record; alvo numeric; tira numeric; n int := 0;
        BEGIN
          SELECT d.id INTO id_padrao FROM depositos d WHERE d.padrao ORDER BY d.id LIMIT 1;
          IF id_padrao IS NULL THEN RETURN 0; END IF;
          FOR r IN SELECT p.id, p.estoque_atual FROM produtos p
                     LEFT JOIN (SELECT produto_id, sum(quantidade) AS q FROM saldos_deposito GROUP BY produto_id) s ON s.produto_id = p.id
                    WHERE coalesce(s.q, 0) <> p.estoque_atual ORDER BY p.id
          LOOP
            SELECT r.estoque_atual - coalesce(sum(quantidade), 0) INTO alvo FROM saldos_deposito WHERE produto_id = r.id AND deposito_id <> id_padrao;
            IF alvo < 0 THEN
              FOR o IN SELECT id, quantidade FROM saldos_deposito
                        WHERE produto_id = r.id AND deposito_id <> id_padrao AND quantidade > 0 ORDER BY deposito_id
              LOOP
                EXIT WHEN alvo >= 0;
                tira := least(o.quantidade, -alvo);
                UPDATE saldos_deposito SET quantidade = quantidade - tira, atualizado_em = now() WHERE id = o.id;
                alvo := alvo + tira;
              END LOOP;
            END IF;
            INSERT INTO saldos_deposito (deposito_id, produto_id, quantidade, criado_em) VALUES (id_padrao, r.id, alvo, now())
              ON CONFLICT (deposito_id, produto_id) DO UPDATE SET quantidade = EXCLUDED.quantidade, atualizado_em = now();
            n := n + 1;
          END LOOP;
          RETURN n;
        END $f$;
        SELECT pg_temp.obveria_reparar_depositos();
        """;

    /// <summary>
    /// Prepara o banco na abertura do programa: num banco vazio cria as tabelas; num banco com dados
    /// atualiza só com a confirmação do administrador; sem nada pendente, só confere as versões e a trava.
    /// </summary>
    internal static ResultadoInicializar Inicializar(IProgress<string>? progresso,
        Func<SituacaoMigracao, bool>? confirmar, OpcoesManutencao o)
    {
        // Everything below runs on one connection, so the progress text is sent before the
        // connection exists.
        progresso?.Report("Conectando ao banco de dados...");
        // Abrir returns an unpooled connection that refuses to reopen, so the advisory locks and
        // session settings taken below stay with one server session until Fechar.
        var con = Abrir();
        try
        {
            // Takes the Migracao advisory lock and waits up to o.EsperaTrava for it. The lock is
            // session-level and goes away only when the finally block closes the connection.
            EsperarVez(con, progresso, o);
            using var db = Contexto(con);
            // Throws before anything changes if the database has migrations this program doesn't
            // know, or if it demands a newer client version.
            ConferirVersoes(db, con);
            // This runs before the pending check because a maintenance-mode function left by a
            // crashed run would keep blocking writes even when nothing is pending.
            RecuperarTravaInterrompida(con, db, progresso, o);
            // With nothing pending there is no backup. This branch returns false, while both
            // migrating branches return true.
            if (!db.Database.GetPendingMigrations().Any())
                return new ResultadoInicializar(false, null);
            // Rows in any of usuarios, produtos or vendas mean there is something to lose, so the
            // confirmed path with a backup is taken.
            if (TemDados(con))
                return Atualizar(con, db, progresso, confirmar, o);

            // Banco novo, sem nada a perder: cria as tabelas sem perguntar nem fazer backup.
            progresso?.Report("Criando as tabelas do banco de dados...");
            // Same retrying migration that Atualizar uses, with the lock timeout set from
            // o.EsperaTabela.
            MigrarComRepeticao(con, db, progresso, o);
            // Installs the version trigger on the new tables. SemFalhar keeps a failure here from
            // turning tables that were already created into a reported failure.
            SemFalhar(() => ReinstalarTrava(con, o));
            return new ResultadoInicializar(true, null);
        }
        finally
        {
            // Closing the unpooled connection also ends the session and its advisory locks, so the
            // next computer can go ahead.
            Fechar(con);
        }
    }

    /// <summary>Repete a ação enquanto uma tabela estiver presa por outro programa (tempo de bloqueio ou impasse).</summary>
    private static void Repetir(Action acao, OpcoesManutencao o, Action<int>? aoRepetir)
    {
        // The loop has no end condition. It leaves by returning after success, or by letting the
        // exception escape once n reaches o.Tentativas or the error is not a lock conflict. With
        // Tentativas = 3, attempts 1 and 2 are retried and the third failure propagates.
        for (var n = 1; ; n++)
        {
            try
            {
                acao();
                return;
            }
            catch (Exception ex) when (n < o.Tentativas && EmUso(ex))
            {
                // aoRepetir gets the number of the attempt that just failed; the callers show it
                // as "n of Tentativas".
                aoRepetir?.Invoke(n);
                Thread.Sleep(o.Pausa);
            }
        }

        // Walks the InnerException chain because EF Core may wrap the PostgresException. 55P03 is
        // lock_not_available (lock_timeout expired) and 40P01 is deadlock_detected.
        static bool EmUso(Exception? ex)
        {
            for (; ex != null; ex = ex.InnerException)
                if (ex is PostgresException { SqlState: "55P03" or "40P01" }) return true;
            return false;
        }
    }

    /// <summary>
    /// Confirmed upgrade of a database that holds data. The order is notify, exclusive use,
    /// maintenance lock, backup, migrate, and each stage sets motivo so that a failure is reported
    /// by the stage that was running.
    /// </summary>
    private static ResultadoInicializar Atualizar(NpgsqlConnection con, AppDbContext db,
        IProgress<string>? progresso, Func<SituacaoMigracao, bool>? confirmar, OpcoesManutencao o)
    {
        // Migrations applied before anything changes. Desfazer compares against this list to tell
        // a partial upgrade from no upgrade.
        var antes = db.Database.GetAppliedMigrations().ToList();
        // Empty when no migration is applied. Carimbo then gives an empty stamp for the backup
        // name, and ConferirBackup expects that same empty value in the manifest.
        var de = antes.LastOrDefault() ?? "";
        // Last migration known to this build: the target shown to the administrator and used in
        // the backup name.
        var para = db.Database.GetMigrations().Last();
        var pasta = o.PastaBackup ?? Banco.Config.PastaBackupsEfetiva;

        progresso?.Report("O banco precisa ser atualizado. Aguardando a confirmação do administrador...");

        // Without a confirmation callback the upgrade is refused before the database is touched.
        if (confirmar is null)
            throw new AtualizacaoBancoException(MotivoAtualizacaoBanco.SemConfirmacao,
                $"O banco de dados da loja precisa ser atualizado para esta versão do programa. Abra o {Edicao.Atual.Nome} em um computador e peça a um administrador para confirmar a atualização.");
        // Gathers what the administrator sees before confirming: the other sessions, the open cash
        // registers, the backup folder and whether an active administrator exists.
        var situacao = new SituacaoMigracao(de, para, OutrasConexoes(con), CaixasAbertos(con))
        {
            PastaBackup = pasta,
            TemAdministrador = TemAdministrador(con),
        };
        if (!confirmar(situacao))
            throw new AtualizacaoBancoException(MotivoAtualizacaoBanco.Cancelada,
                "A atualização do banco de dados não foi confirmada. Nada foi alterado: os computadores com a versão anterior continuam funcionando.");

        // True when a normal version lock was already in place (a trigger present and a function
        // raising WC001). In that case the maintenance function gets no escape migration, and a
        // failed run goes back to the normal function instead of removing the lock.
        var travaAntes = TravaInstalada(con) && Funcao(con)?.Contains(ErroVersao, StringComparison.Ordinal) == true;

        // Server process id of this session. VoltarAoQueEra uses it to recognise, and end, this
        // program's own backend if that backend still holds the lock after the client lost it.
        var pid = con.ProcessID;
        // A failure before the next assignment (waiting for exclusive use) is reported as EmUso.
        var motivo = MotivoAtualizacaoBanco.EmUso;
        string? backup = null;
        try
        {
            progresso?.Report("Avisando os outros computadores...");
            // Sends the start notice on the "manutencao" channel; EsperarUsoExclusivo sends it
            // again on every wait.
            Avisar(con, "inicio");
            // Waits, bounded by o.EsperaUso, until this session can take the Uso advisory lock
            // that other sessions may be holding.
            EsperarUsoExclusivo(con, progresso, o);

            // A partir daqui uma queda significa atualização interrompida, não backup.
            motivo = MotivoAtualizacaoBanco.MigracaoFalhou;

            progresso?.Report("Bloqueando vendas e outros lançamentos durante a atualização...");
            // Runs before the backup so nobody else writes while the copy is taken. When no lock
            // existed before, the migration applied before the upgrade is passed in. If this
            // session then loses the Migracao lock while the newest history row still equals that
            // migration, the function lets writes through again.
            EntrarEmManutencao(con, o, travaAntes ? null : de);

            motivo = MotivoAtualizacaoBanco.BackupFalhou;
            progresso?.Report("Fazendo o backup antes de atualizar...");
            // Throws if the export or its verification fails; motivo is then BackupFalhou.
            backup = FazerBackup(pasta, de, para, o);

            motivo = MotivoAtualizacaoBanco.MigracaoFalhou;
            progresso?.Report("Atualizando as tabelas. Não desligue este computador...");
            // O backup levou um tempo e pode ter acabado a conexão. Começar a migração assim deixaria
            // as tabelas bloqueadas, e o cliente antigo voltaria a gravar no meio da atualização.
            if (!ComAVez(con))
                throw new InvalidOperationException("a conexão com o servidor caiu durante o backup.");
            // Runs only after the check above confirmed that this session still holds the Migracao
            // lock after the backup.
            MigrarComRepeticao(con, db, progresso, o);
        }
        catch (Exception ex)
        {
            // Se não der para concluir, o banco volta ao que era.
            var pedido = situacao.AutorizadoPorId;
            // Tries to put the trigger and migration state back as they were. volta says how far
            // that got, and quem names the computer that took over, if any.
            var (volta, quem) = VoltarAoQueEra(con, pid, antes, travaAntes, pedido, progresso, o);
            Auditoria.Registrar(pedido, "Atualização do banco não concluída", ex.GetBaseException().Message, "Desktop");
            // An AtualizacaoBancoException from a stage that was fully undone, such as the timeout
            // in EsperarUsoExclusivo, already carries its own message and is rethrown unchanged.
            if (ex is AtualizacaoBancoException && volta == Volta.Desfeita) throw;

            // Example: the connection drops inside Migrate, but the new connection finds every
            // migration applied. volta is then Concluida, and the reason becomes Interrompida
            // instead of MigracaoFalhou.
            motivo = volta switch
            {
                Volta.OutroAtualizando => MotivoAtualizacaoBanco.Ocupado,
                Volta.Concluida or Volta.SemConfirmar => MotivoAtualizacaoBanco.Interrompida,
                _ => motivo,
            };
            throw new AtualizacaoBancoException(motivo, MensagemFalha(motivo, ex, backup, volta, quem), ex) { Backup = backup };
        }

        progresso?.Report("Conferindo os saldos...");
        // Runs the balance repair and the audit queries; errors there are written to the audit
        // log, not thrown.
        Conferir(con, situacao.AutorizadoPorId);
        // Se algum destes falhar, a migração já foi gravada e o banco continua íntegro.
        SemFalhar(() => ReinstalarTrava(con, o));
        // Once ReinstalarTrava has replaced the maintenance function, the password setting no
        // longer does anything, so it is cleared.
        SemFalhar(() => Executar(con, "RESET obveria.manutencao"));
        SemFalhar(() => Avisar(con, "fim"));
        // The audit entry records the source and target migrations, the client version and only
        // the file name of the backup.
        Auditoria.Registrar(situacao.AutorizadoPorId, "Banco atualizado",
            $"De {de} para {para} · programa {Banco.VersaoCliente} · backup {Path.GetFileName(backup)}", "Desktop");
        return new ResultadoInicializar(true, backup);
    }

    /// <summary>
    /// Nomear a causa provável no texto evita que se procure o problema no lugar errado
    /// (um programa ou um backup usando as tabelas, por exemplo).
    /// </summary>
    private static string MensagemFalha(MotivoAtualizacaoBanco motivo, Exception ex, string? backup, Volta volta, string quem)
    {
        // Only the lock-timeout code 55P03 gets the CausaOcupada hint; any other base error shows
        // its own message.
        var causa = ex.GetBaseException() is PostgresException pg && pg.SqlState == "55P03"
            ? CausaOcupada
            : ex.GetBaseException().Message;
        // Every message ends with restos: the cause and, when a backup file was written, its path.
        // The volta cases are checked first because they override the stage-based wording.
        var restos = $"\n\nDetalhe: {causa}" + (backup is null ? "" : $"\n\nBackup feito antes: {backup}");

        // Outro computador assumiu a atualização. Dizer que está tudo parado só confundiria.
        if (volta == Volta.OutroAtualizando)
            return "A conexão deste computador com o servidor caiu no meio da atualização e outro computador assumiu" +
                   (quem.Length > 0 ? ": " + quem : "") +
                   ".\n\nAguarde ele terminar (ou responda à pergunta que está aberta lá) e tente de novo." + restos;

        // A atualização passou; só a conexão caiu no fim.
        if (volta == Volta.Concluida)
            return "A conexão com o servidor caiu logo no fim, mas o banco de dados já está atualizado. Clique em \"Tentar de novo\" para abrir o programa." + restos;

        // Não deu para conferir como o banco ficou antes do prazo.
        if (volta == Volta.SemConfirmar)
            return "A conexão com o servidor caiu no meio da atualização e este computador não conseguiu conferir como o banco de dados ficou.\n\n" +
                   "Nada fica pela metade: ou a atualização inteira valeu, ou nada mudou. Mas, até a conexão voltar, " +
                   "as vendas e os outros lançamentos podem ficar bloqueados em todos os computadores. Confira a rede e o servidor " +
                   "e clique em \"Tentar de novo\".\n\n" +
                   "Os programas da versão anterior voltam a gravar cerca de 1 minuto depois que o servidor perceber a queda. " +
                   "Se continuarem avisando que o banco está sendo atualizado, abra esta versão do programa em qualquer computador." + restos;

        // Sem outro computador por trás, desfazer era possível.
        return motivo == MotivoAtualizacaoBanco.BackupFalhou
            ? "Não foi possível fazer o backup, por isso o banco de dados NÃO foi atualizado. " +
              "Nada foi alterado e os computadores com a versão anterior continuam funcionando." +
              "\n\nConfira o espaço em disco e a pasta de backups e tente de novo." + restos
            : volta == Volta.Parcial
                ? "A atualização do banco de dados parou no meio. Tente de novo: ela continua de onde parou. " +
                  "Até lá, os programas antigos não gravam." + restos
                : "Não foi possível atualizar o banco de dados. Nada foi alterado e os computadores com a versão anterior continuam funcionando." + restos;
    }

    /// <summary>Espera a vez de preparar o banco enquanto outro computador a segura.</summary>
    private static void EsperarVez(NpgsqlConnection con, IProgress<string>? progresso, OpcoesManutencao o)
    {
        // The deadline is computed once. Each failed try reads the lock holders again, so the
        // progress and error texts name whoever holds the lock right now.
        var limite = DateTime.UtcNow + o.EsperaTrava;
        // The non-blocking try returns at once, which lets the loop report progress and enforce
        // the deadline.
        while (!Tentar(con, "pg_try_advisory_lock", Migracao))
        {
            var quem = string.Join(", ", QuemSegura(con, Migracao));
            // The holders are read before the deadline check so the final error can still name
            // them.
            if (DateTime.UtcNow >= limite)
                throw new AtualizacaoBancoException(MotivoAtualizacaoBanco.Ocupado,
                    "O banco de dados está sendo preparado ou atualizado" +
                    (quem.Length > 0 ? $" em: {quem}" : " em outro computador") + ".\n\nAguarde terminar (ou responda à pergunta que está aberta lá) e tente de novo.");
            progresso?.Report("Aguardando " + (quem.Length > 0 ? quem : "outro computador") + " terminar de preparar o banco...");
            // o.Pausa sets how often the lock is tried; o.EsperaTrava bounds the total wait.
            Thread.Sleep(o.Pausa);
        }
    }

    private static void EsperarUsoExclusivo(NpgsqlConnection con, IProgress<string>? progresso, OpcoesManutencao o)
    {
        // Separate deadline from EsperarVez, taken from o.EsperaUso.
        var limite = DateTime.UtcNow + o.EsperaUso;
        // Same try-and-sleep pattern as EsperarVez, but on the Uso key.
        while (!Tentar(con, "pg_try_advisory_lock", Uso))
        {
            // Lists the other sessions holding the Uso key, for the progress and error texts.
            var quem = string.Join(", ", QuemSegura(con, Uso));
            if (DateTime.UtcNow >= limite)
                throw new AtualizacaoBancoException(MotivoAtualizacaoBanco.EmUso,
                    "O banco de dados não foi atualizado porque o programa continua aberto, sem responder ao aviso" +
                    (quem.Length > 0 ? $", em: {quem}" : ", em outro computador") +
                    ".\n\nFeche o programa lá e tente de novo. Nada foi alterado.");
            // The start notice is sent again on every pass, so a client that missed it, or started
            // later, still receives it.
            Avisar(con, "inicio");
            progresso?.Report("Aguardando o programa liberar o banco" + (quem.Length > 0 ? $" em: {quem}" : "") + "...");
            // Nothing is changed during this wait, which is why the timeout message says nothing
            // was altered.
            Thread.Sleep(o.Pausa);
        }
    }

    /// <summary>Antes da mudança, junto do banco. Se falhar, o processo para e nada é alterado.</summary>
    private static string FazerBackup(string pasta, string de, string para, OpcoesManutencao o)
    {
        // O nome do backup usa só o carimbo da migração, a parte antes do "_".
        static string Carimbo(string migration) => migration.Split('_')[0];

        // Creates the folder when it is missing; nothing happens if it already exists.
        Directory.CreateDirectory(pasta);
        // Example: with de "A_X" and para "B_Y", the name is antes-da-atualizacao-A-para-B.
        var nome = $"antes-da-atualizacao-{Carimbo(de)}-para-{Carimbo(para)}";
        var arquivo = Path.Combine(pasta, nome + ".scbak");
        // When the name is taken, numbers from 2 upward are appended: name.scbak, then
        // name_2.scbak, name_3.scbak, and so on.
        for (var n = 2; File.Exists(arquivo); n++)
            arquivo = Path.Combine(pasta, nome + "_" + n + ".scbak");

        try
        {
            // Um .tmp de uma tentativa anterior com a mesma hora não pode ir para dentro do arquivo.
            File.Delete(arquivo + ".tmp");

            // o.Exportar lets the caller replace the export. Either way, ConferirBackup reads the
            // file back before the upgrade goes on.
            if (o.Exportar is not null) o.Exportar(arquivo);
            else new BackupServico().Exportar(arquivo, null, "Backup antes da atualização");
            // Throws InvalidDataException on a wrong migration or an unreadable table, and that
            // counts as a backup failure.
            ConferirBackup(arquivo, de);
            return arquivo;
        }
        catch
        {
            // Removes any .tmp beside the target, then rethrows so that Atualizar reports
            // BackupFalhou and leaves maintenance mode.
            SemFalhar(() => File.Delete(arquivo + ".tmp"));
            throw;
        }
    }

    /// <summary>Confere a versão e lê toda tabela: um arquivo incompleto não vale de volta.</summary>
    private static void ConferirBackup(string arquivo, string migration)
    {
        // The manifest must name the migration that was applied before the upgrade; otherwise the
        // copy does not match the schema it would be restored into.
        var manifesto = new BackupServico().LerManifesto(arquivo);
        if (manifesto.Migration != migration)
            throw new InvalidDataException("O backup saiu com outra versão do banco.");

        // Every table listed in the manifest must exist as a .csv entry and be readable to the
        // end.
        using var zip = ZipFile.OpenRead(arquivo);
        foreach (var tabela in manifesto.Tabelas.Keys)
        {
            var entrada = zip.GetEntry(tabela + ".csv") ??
                          throw new InvalidDataException($"O backup ficou sem a tabela {tabela}.");
            using var stream = entrada.Open();
            // Reading the whole entry into Stream.Null makes the decompression fail here if the
            // entry is truncated or corrupt.
            stream.CopyTo(Stream.Null);
        }
    }

    /// <summary>
    /// Aplica as migrations com tempo limite de bloqueio por tabela, repetindo enquanto alguma
    /// tabela estiver em uso por outro programa.
    /// </summary>
    private static void MigrarComRepeticao(NpgsqlConnection con, AppDbContext db, IProgress<string>? progresso, OpcoesManutencao o)
    {
        // No command timeout, so a long migration is never cut off; only lock waits are bounded.
        db.Database.SetCommandTimeout(0);
        // With lock_timeout set, a migration statement that waits on a table held by another
        // session fails with 55P03 after o.EsperaTabela, and Repetir retries it.
        Executar(con, $"SET lock_timeout = {(int)o.EsperaTabela.TotalMilliseconds}");
        Repetir(() => db.Database.Migrate(), o, n =>
            progresso?.Report($"Tabela em uso por outro programa. Tentando de novo ({n} de {o.Tentativas})..."));
        // Not reached if Migrate finally throws; in that case Desfazer resets lock_timeout itself.
        Executar(con, "RESET lock_timeout");
    }

    /// <summary>
    /// Only the part before the DO block runs here, through FuncaoNormal. The function raises WC001
    /// for any session whose obveria.versao is missing, empty or below 2, and lets the others
    /// write.
    /// </summary>
    private const string SqlTravaVersao = """
        -- 5.1 Trava de versão (Banco.InstalarTravaVersao): idempotente; roda ANTES do backup e da migração, e de novo no fim da migration.
        CREATE OR REPLACE FUNCTION obveria_exigir_versao() RETURNS trigger LANGUAGE plpgsql AS $f$
        BEGIN
          IF coalesce(nullif(current_setting('obveria.versao', true), ''), '0')::int < 2 THEN
            RAISE EXCEPTION 'Atualize o programa deste computador: o banco da loja já está na versão nova.' USING ERRCODE = 'WC001';
          END IF;
          RETURN NULL;
        END $f$;
        DO $d$
        DECLARE t text;
        BEGIN
          FOREACH t IN ARRAY ARRAY['caixas', 'produtos', 'vendas', 'movimentos_estoque', 'lancamentos_caixa', 'recebimentos', 'pedidos', 'pedido_itens', 'titulos', 'baixas_titulo', 'devolucoes',
            'clientes', 'depositos', 'saldos_deposito', 'transferencias_estoque', 'lotes', 'inventarios', 'inventario_itens', 'contas_financeiras', 'movimentos_financeiros',
            'vales_troca', 'tanques', 'bicos', 'abastecimentos', 'medicoes_tanque', 'lmc_fechamentos']
          LOOP
            EXECUTE format('DROP TRIGGER IF EXISTS tg_exigir_versao ON %I', t);
            EXECUTE format('CREATE TRIGGER tg_exigir_versao BEFORE INSERT OR UPDATE OR DELETE ON %I FOR EACH STATEMENT EXECUTE FUNCTION obveria_exigir_versao()', t);
          END LOOP;
        END $d$;
        """;

    /// <summary>O corpo da trava, sem o modo manutenção: só a função da trava da 5.1, sem o bloco dos gatilhos.</summary>
    private static string FuncaoNormal => SqlTravaVersao[..SqlTravaVersao.IndexOf("DO $d$", StringComparison.Ordinal)];

    /// <summary>
    /// A trava da versão no modo manutenção, preenchida com a senha da sessão que atualiza, o processo
    /// que tem a vez e, se houver, a migração que estava gravada antes do backup.
    /// </summary>
    private static string FuncaoManutencao(string senha, int? pid, string? livreEm)
    {
        // Order of decisions in the generated function. The session holding the password always
        // writes. If the updating session no longer holds the Migracao lock, writes pass while the
        // newest history row equals livreEm; otherwise old clients get WC001 and current ones
        // pass. While the updating session holds the lock, old clients get WC001 and current ones
        // get WC002. A null pid or livreEm turns the matching test into the literal false.
        return
            $$"""
            CREATE OR REPLACE FUNCTION obveria_exigir_versao() RETURNS trigger LANGUAGE plpgsql AS $f$
            BEGIN
              IF coalesce(current_setting('obveria.manutencao', true), '') = '{{senha}}' THEN
                RETURN NULL;
              END IF;
              IF {{(pid is null ? "false" : "NOT EXISTS (SELECT 1 FROM pg_locks WHERE " + TemVez + $" AND pid = {pid})")}} THEN
                IF {{(livreEm is null ? "false" : $"(SELECT max(migration_id) FROM \"__EFMigrationsHistory\") = '{livreEm}'")}} THEN
                  RETURN NULL;
                END IF;
                IF coalesce(nullif(current_setting('obveria.versao', true), ''), '0')::int < {{Uso}} THEN
                  RAISE EXCEPTION 'Atualize o programa deste computador: o banco da loja já está na versão nova.' USING ERRCODE = '{{ErroVersao}}';
                END IF;
                RETURN NULL;
              END IF;
              IF coalesce(nullif(current_setting('obveria.versao', true), ''), '0')::int < {{Uso}} THEN
                RAISE EXCEPTION 'Atualize o programa deste computador: o banco da loja está sendo atualizado.' USING ERRCODE = '{{ErroVersao}}';
              END IF;
              RAISE EXCEPTION 'O banco da loja está sendo atualizado. Nada foi gravado: aguarde alguns minutos e tente de novo.' USING ERRCODE = '{{ErroManutencao}}';
            END $f$;
            """;
    }

    /// <summary>Uma transação por tabela, com tempo limite curto de bloqueio, repetida enquanto a tabela estiver em uso.</summary>
    private static void PorTabela(NpgsqlConnection con, Func<string, string> sql, OpcoesManutencao o,
        IEnumerable<string>? tabelas = null, IProgress<string>? progresso = null, int tentativas = 40)
    {
        // Each table gets its own short transaction so that one busy table never holds locks on
        // the others; tables that don't exist are skipped.
        foreach (var tabela in (tabelas ?? TabelasCriticas).Where(t => Existe(con, t)))
            EmTransacaoCurta(con, sql(tabela), o, progresso, tentativas);
    }

    private static void EmTransacaoCurta(NpgsqlConnection con, string sql, OpcoesManutencao o,
        IProgress<string>? progresso = null, int tentativas = 40)
    {
        // Starts a new transaction on every attempt, and disposing tx rolls back a failed one.
        // Only Pausa comes from o; the retry count comes from tentativas.
        Repetir(() =>
        {
            using var tx = con.BeginTransaction();
            // SET LOCAL ends with the transaction, so the 800 ms lock timeout never carries over
            // into later commands on the connection.
            Executar(con, "SET LOCAL lock_timeout = 800");
            Executar(con, sql);
            // After the commit, the trigger change is visible to every session at once.
            tx.Commit();
        }, new OpcoesManutencao { Tentativas = tentativas, Pausa = o.Pausa }, n =>
            progresso?.Report($"Tabela em uso por outro programa (um relatório ou um backup). Aguardando ({n} de {tentativas})..."));
    }

    /// <summary>Recria o gatilho da trava em cada tabela, uma por vez.</summary>
    private static void InstalarGatilhos(NpgsqlConnection con, OpcoesManutencao o,
        IEnumerable<string>? tabelas = null, IProgress<string>? progresso = null, int tentativas = 40) =>
        PorTabela(con, t => $"DROP TRIGGER IF EXISTS tg_exigir_versao ON {t};\n" +
            $"CREATE TRIGGER tg_exigir_versao BEFORE INSERT OR UPDATE OR DELETE ON {t} FOR EACH STATEMENT EXECUTE FUNCTION obveria_exigir_versao();", o, tabelas, progresso, tentativas);

    /// <summary>Instala a trava normal da versão e os gatilhos nas tabelas.</summary>
    internal static void InstalarTrava(NpgsqlConnection con, OpcoesManutencao? o = null)
    {
        // The function goes in first because CREATE TRIGGER needs an existing function.
        Executar(con, FuncaoNormal);
        // Uses the default options when none are given, with the default 40 tries per table.
        InstalarGatilhos(con, o ?? new OpcoesManutencao());
    }

    /// <summary>
    /// Tira a trava: troca a função por uma que deixa gravar e tira os gatilhos a tempo curto, repetido.
    /// Se todos saíram, apaga também os que sobraram e a função.
    /// </summary>
    internal static void RemoverTrava(NpgsqlConnection con, OpcoesManutencao? o = null)
    {
        // Sem gatilho e sem função, não há nada a desfazer.
        if (!TravaInstalada(con) && Funcao(con) is null) return;

        // Installing the pass-through function first frees writes at once, even on tables whose
        // trigger can't be dropped yet.
        Executar(con, FuncaoLivre);
        // Set when any table stayed busy through both tries.
        var falhou = false;
        foreach (var tabela in TabelasCriticas.Where(t => ComGatilho(con, t)))
        {
            // Only two tries per table. A busy table sets falhou and the loop moves on to the
            // rest.
            try { EmTransacaoCurta(con, $"DROP TRIGGER IF EXISTS tg_exigir_versao ON {tabela};", o ?? new OpcoesManutencao(), tentativas: 2); }
            catch (PostgresException ex) when (ex.SqlState is "55P03" or "40P01") { falhou = true; }
        }
        // Runs only when every drop worked. It removes any trigger of that name left in the
        // current schema, including tables outside TabelasCriticas, and then drops the function.
        // Otherwise the pass-through function stays, so the leftover triggers don't block writes.
        if (!falhou) EmTransacaoCurta(con, """
            DO $d$
            DECLARE t text;
            BEGIN
              FOR t IN SELECT c.relname FROM pg_trigger g JOIN pg_class c ON c.oid = g.tgrelid JOIN pg_namespace n ON n.oid = c.relnamespace
                        WHERE g.tgname = 'tg_exigir_versao' AND n.nspname = current_schema()
              LOOP
                EXECUTE format('DROP TRIGGER IF EXISTS tg_exigir_versao ON %I', t);
              END LOOP;
            END $d$;
            DROP FUNCTION IF EXISTS obveria_exigir_versao();
            """, o ?? new OpcoesManutencao());
    }

    /// <summary>Existe se alguma tabela tem o gatilho.</summary>
    private static bool TravaInstalada(NpgsqlConnection con) =>
        Escalar(con, "SELECT 1 FROM pg_trigger WHERE tgname = 'tg_exigir_versao' LIMIT 1") is not null;

    /// <summary>Se a tabela tem o gatilho da trava.</summary>
    private static bool ComGatilho(NpgsqlConnection con, string tabela) =>
        Escalar(con, $"SELECT 1 FROM pg_trigger WHERE tgname = 'tg_exigir_versao' AND tgrelid = to_regclass('{tabela}')") is not null;

    /// <summary>
    /// Existing critical tables without the trigger; ReinstalarTrava and RecuperarTravaInterrompida
    /// install triggers only on these.
    /// </summary>
    private static List<string> SemGatilho(NpgsqlConnection con) =>
        TabelasCriticas.Where(t => Existe(con, t) && !ComGatilho(con, t)).ToList();

    /// <summary>O texto da função da trava que está no banco agora.</summary>
    private static string? Funcao(NpgsqlConnection con) =>
        Escalar(con,
            "SELECT p.prosrc FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
            "WHERE n.nspname = current_schema() AND p.proname = 'obveria_exigir_versao'") as string;

    /// <summary>
    /// pg_locks filter for the granted Migracao lock in this database. PostgreSQL marks an advisory
    /// lock taken with two int4 keys by objsubid = 2, with the keys in classid and objid.
    /// </summary>
    private static string TemVez =>
        "locktype = 'advisory' AND granted AND mode = 'ExclusiveLock' AND objsubid = 2 " +
        $"AND classid = {Classe}::oid AND objid = {Migracao}::oid " +
        "AND database = (SELECT oid FROM pg_database WHERE datname = current_database())";

    /// <summary>
    /// True only while the connection is open and this backend still holds the Migracao lock. Any
    /// error counts as false, so a dropped connection reads as a lost turn.
    /// </summary>
    private static bool ComAVez(NpgsqlConnection con)
    {
        try
        {
            return con.FullState == System.Data.ConnectionState.Open && Escalar(con, $"SELECT 1 FROM pg_locks WHERE {TemVez} AND pid = pg_backend_pid()") is not null;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Bloqueia a gravação para todos, menos esta sessão, até a atualização terminar.</summary>
    internal static void EntrarEmManutencao(NpgsqlConnection con, OpcoesManutencao? o = null, string? livreEm = null)
    {
        // New random password for each run; while the maintenance function is installed, only a
        // session whose obveria.manutencao equals it can write.
        var senha = Guid.NewGuid().ToString("N");
        // The setting lives in this session only, so it is lost if the connection drops.
        Executar(con, $"SET obveria.manutencao = '{senha}'");
        // Passes this session's pid only when it holds the Migracao lock. With null, the
        // function's lost-turn branch never runs.
        Executar(con, FuncaoManutencao(senha, ComAVez(con) ? con.ProcessID : null, livreEm));
        // Triggers are rebuilt on every critical table so the maintenance function covers all of
        // them.
        InstalarGatilhos(con, o ?? new OpcoesManutencao());
    }

    /// <summary>
    /// Maintenance mode is detected by WC002 appearing in the function source; a missing function
    /// counts as not in maintenance.
    /// </summary>
    private static bool EmModoManutencao(NpgsqlConnection con) =>
        Funcao(con)?.Contains(ErroManutencao, StringComparison.Ordinal) ?? false;

    /// <summary>Volta à trava normal se a função sumiu ou ainda está no modo manutenção, e repõe os gatilhos que faltam.</summary>
    private static void ReinstalarTrava(NpgsqlConnection con, OpcoesManutencao o)
    {
        // A missing function, or one still in maintenance mode, is replaced by the normal one. A
        // normal or pass-through function is left as it is.
        var atual = Funcao(con);
        if (atual is null || atual.Contains(ErroManutencao, StringComparison.Ordinal))
            Executar(con, FuncaoNormal);
        // Only tables without the trigger are touched, so the common case runs no DDL at all.
        InstalarGatilhos(con, o, SemGatilho(con));
    }

    /// <summary>
    /// Depois de uma falha, tenta desfazer pela própria conexão ou por uma nova. Se a sessão antiga
    /// ainda segura a vez, é encerrada; se outro computador a segura, ele é quem continua.
    /// </summary>
    private static (Volta, string) VoltarAoQueEra(NpgsqlConnection con, int pid, List<string> antes, bool travaAntes,
        int? usuarioId, IProgress<string>? progresso, OpcoesManutencao o)
    {
        // Deadline taken from o.EsperaVolta; the outcome becomes SemConfirmar once it passes.
        var limite = DateTime.UtcNow + o.EsperaVolta;
        NpgsqlConnection? nova = null;
        try
        {
            while (true)
            {
                try
                {
                    // The old connection is used only while no new one has been opened, and only
                    // while it still holds the lock.
                    if (nova is null && ComAVez(con))
                        return (Desfazer(con, antes, travaAntes, usuarioId, o), "");
                    nova ??= Abrir();
                    // A new connection can take the lock itself once the old session is gone,
                    // because pg_try_advisory_lock returns false while another backend holds it.
                    if (ComAVez(nova) || Tentar(nova, "pg_try_advisory_lock", Migracao))
                        return (Desfazer(nova, antes, travaAntes, usuarioId, o), "");
                    // Finds which backend holds the lock. If it is this program's old backend,
                    // with the pid saved before, that backend is ended so the next pass can take
                    // the lock. If it belongs to another computer, that computer is left to
                    // finish.
                    var dono = Escalar(nova, $"SELECT pid FROM pg_locks WHERE {TemVez} LIMIT 1");
                    if (dono is int donoPid && donoPid == pid)
                        Escalar(nova, $"SELECT pg_terminate_backend({pid})");
                    else if (dono is not null)
                        return (Volta.OutroAtualizando, string.Join(", ", QuemSegura(nova, Migracao)));
                }
                catch (Exception)
                {
                    // Any error closes the new connection so that the next pass opens a fresh one.
                    if (nova is not null) Fechar(nova);
                    nova = null;
                }
                // The deadline is checked only after a pass that didn't return, so at least one
                // attempt is always made.
                if (DateTime.UtcNow >= limite)
                    return (Volta.SemConfirmar, "");
                progresso?.Report("Sem resposta do servidor. Tentando liberar as vendas dos outros computadores: não feche o programa...");
                Thread.Sleep(o.Pausa);
            }
        }
        finally
        {
            // A connection still open at return, including one used by Desfazer, is closed here.
            if (nova is not null) Fechar(nova);
        }
    }

    private static Volta Desfazer(NpgsqlConnection con, List<string> antes, bool travaAntes, int? usuarioId, OpcoesManutencao o)
    {
        // Clears the timeout set by MigrarComRepeticao in case Migrate threw before its own reset.
        SemFalhar(() => Executar(con, "RESET lock_timeout"));
        List<string> aplicadas, pendentes;
        // A short-lived context on the same connection reads the migration history as it stands
        // now.
        using (var db = Contexto(con))
        {
            aplicadas = db.Database.GetAppliedMigrations().ToList();
            pendentes = db.Database.GetPendingMigrations().ToList();
        }
        // mudou is true when any migration was applied after antes was read; migrations that
        // completed are not removed.
        var mudou = !aplicadas.SequenceEqual(antes);
        // With every migration applied, the upgrade actually finished, so it gets the same checks
        // and lock restore as the success path.
        if (pendentes.Count == 0)
        {
            Conferir(con, usuarioId);
            SemFalhar(() => ReinstalarTrava(con, o));
        }
        else if (EmModoManutencao(con))
        {
            // With no lock before and nothing changed, the database goes back to having no lock at
            // all. Otherwise the normal lock is restored, so old clients stay blocked after a
            // partial upgrade.
            if (!travaAntes && !mudou) RemoverTrava(con, o);
            else Executar(con, FuncaoNormal);
        }
        // Runs in every branch, so the session's password and the "fim" notice are cleared even
        // after a partial result.
        SemFalhar(() => Executar(con, "RESET obveria.manutencao"));
        SemFalhar(() => Avisar(con, "fim"));
        // Example: antes had 3 ids, 4 are applied now and 1 is pending, so the result is Parcial.
        if (pendentes.Count != 0)
            return mudou ? Volta.Parcial : Volta.Desfeita;
        return Volta.Concluida;
    }

    /// <summary>Acerta a trava deixada por uma atualização que parou no meio.</summary>
    private static void RecuperarTravaInterrompida(NpgsqlConnection con, AppDbContext db, IProgress<string>? progresso, OpcoesManutencao o)
    {
        var funcao = Funcao(con);
        // The function counts as normal when it raises WC001 but not WC002.
        var normal = funcao is not null && funcao.Contains(ErroVersao, StringComparison.Ordinal) &&
                     !funcao.Contains(ErroManutencao, StringComparison.Ordinal);
        // Before any _Fase2 migration is applied, only a normal lock may remain. A leftover
        // maintenance or pass-through function is removed along with its triggers.
        if (!Aplicadas(db, con).Any(m => m.EndsWith(Fase2, StringComparison.Ordinal)))
        {
            if (funcao is not null && !normal) RemoverTrava(con, o);
            return;
        }
        // A _Fase2 migration is applied, so the normal lock must be present; a missing or
        // maintenance-mode function is replaced.
        if (!normal) Executar(con, FuncaoNormal);
        var faltam = SemGatilho(con);
        // Uses o.Tentativas for each table instead of the default 40.
        if (faltam is { Count: > 0 })
            InstalarGatilhos(con, o, faltam, progresso, o.Tentativas);
    }

    private static IEnumerable<string> Aplicadas(AppDbContext db, NpgsqlConnection con)
    {
        // The quoted name keeps the mixed-case identifier intact inside to_regclass.
        // GetAppliedMigrations is asked only when the history table exists.
        if (!Existe(con, "\"__EFMigrationsHistory\""))
            return Array.Empty<string>();
        return db.Database.GetAppliedMigrations();
    }

    private static void ConferirVersoes(AppDbContext db, NpgsqlConnection con)
    {
        // ProblemaDeVersao returns null when neither check finds a problem.
        var problema = ProblemaDeVersao(db, con);
        if (problema is { } p)
            throw new AtualizacaoBancoException(p.Item1, p.Item2);
    }

    internal static (MotivoAtualizacaoBanco, string)? ProblemaDeVersao(AppDbContext db, NpgsqlConnection con)
    {
        var conhecidas = db.Database.GetMigrations().ToHashSet();
        // Any applied id that this build doesn't know means a newer program has already migrated
        // the database.
        if (Aplicadas(db, con).Any(m => !conhecidas.Contains(m)))
            return (MotivoAtualizacaoBanco.BancoMaisNovo,
                MensagemAntigo($"O banco de dados da loja já foi atualizado por uma versão mais nova do {Edicao.Atual.Nome}."));
        // Without a configuracoes table there is no minimum version to check.
        if (!Existe(con, "configuracoes"))
            return null;
        // A missing row gives null, which CompararMinima treats as no requirement.
        return CompararMinima(Escalar(con, $"SELECT valor FROM configuracoes WHERE chave = '{ChaveVersaoMinima}'") as string);
    }

    internal static (MotivoAtualizacaoBanco, string)? CompararMinima(string? minima)
    {
        // A missing or unparsable value means no requirement. Example: a minimum of "2.3" with
        // client "2.2.5" gives 2.2.5 < 2.3, so ProgramaAntigo; client "2.3" equals it and passes.
        if (!Version.TryParse(minima, out var exigida) || !(Version.Parse(Banco.VersaoCliente) < exigida))
            return null;
        return (MotivoAtualizacaoBanco.ProgramaAntigo,
            MensagemAntigo($"O banco de dados da loja exige a versão {exigida} ou mais nova do {Edicao.Atual.Nome}."));
    }

    /// <summary>
    /// Both version problems share this text, which ends with the client's version.
    /// </summary>
    private static string MensagemAntigo(string motivo) =>
        $"Atualize o programa deste computador.\n\n{motivo} Este computador está com a versão {Banco.VersaoCliente}.";

    /// <summary>Confere login e senha de um administrador ativo e devolve o id dele.</summary>
    public static int AutenticarAdministrador(string? login, string? senha)
    {
        // The login is trimmed and lowercased before the lookup.
        var nome = (login ?? "").Trim().ToLowerInvariant();
        int? id = null;
        var valido = false;
        var con = Abrir();
        try
        {
            // The server computes the admin flag as perfil = 1 AND ativo, in the third column.
            using var cmd = new NpgsqlCommand("SELECT id, senha_hash, perfil = 1 AND ativo FROM usuarios WHERE login = @l", con);
            cmd.Parameters.AddWithValue("l", nome);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                id = r.GetInt32(0);
                // valido needs both a matching password hash and the admin flag.
                valido = Senha.Verificar(senha ?? "", r.GetString(1)) && r.GetBoolean(2);
            }
        }
        finally
        {
            Fechar(con);
        }
        // id is always set when valido is true, because valido can only become true after a row
        // was read.
        if (valido)
            return id!.Value;
        // A refusal is audited with the user id when the login exists (null otherwise) and with at
        // most 40 characters of the login.
        Auditoria.Registrar(id, "Atualização do banco recusada", "Login informado: " + (nome.Length > 40 ? nome[..40] : nome), "Desktop");
        throw new RegraNegocioException("Usuário ou senha inválidos, ou o usuário não é administrador.");
    }

    /// <summary>
    /// Checks the table first, so a database without usuarios counts as having no administrator.
    /// </summary>
    private static bool TemAdministrador(NpgsqlConnection con) =>
        Existe(con, "usuarios") && Escalar(con, "SELECT 1 FROM usuarios WHERE perfil = 1 AND ativo LIMIT 1") is not null;

    /// <summary>
    /// Missing or empty usuarios, produtos and vendas tables all count as a new database.
    /// </summary>
    private static bool TemDados(NpgsqlConnection con) =>
        new[] { "usuarios", "produtos", "vendas" }.Any(t => Existe(con, t) && Escalar(con, $"SELECT 1 FROM {t} LIMIT 1") is not null);

    /// <summary>
    /// Lists the other client sessions on this database. Sessions with this session's
    /// application_name and client address are excluded, so other instances from this computer
    /// under the same name do not appear.
    /// </summary>
    internal static List<string> OutrasConexoes(NpgsqlConnection con) =>
        LerTextos(con,
            "SELECT DISTINCT application_name, host(client_addr) FROM pg_stat_activity " +
            "WHERE datname = current_database() AND pid <> pg_backend_pid() AND backend_type = 'client backend' " +
            "AND NOT (application_name = current_setting('application_name') AND client_addr IS NOT DISTINCT FROM inet_client_addr())",
            r => Descrever(Campo(r, 0), Campo(r, 1)));

    /// <summary>
    /// Describes the other sessions holding the advisory lock (Classe, chave).
    /// </summary>
    private static List<string> QuemSegura(NpgsqlConnection con, int chave) =>
        LerTextos(con,
            "SELECT DISTINCT a.application_name, host(a.client_addr) FROM pg_locks l JOIN pg_stat_activity a ON a.pid = l.pid " +
            "WHERE l.locktype = 'advisory' AND l.granted AND l.database = (SELECT oid FROM pg_database WHERE datname = current_database()) " +
            $"AND l.classid = {Classe}::oid AND l.objid = {chave}::oid AND l.objsubid = 2 AND l.pid <> pg_backend_pid()",
            r => Descrever(Campo(r, 0), Campo(r, 1)));

    /// <summary>
    /// NULL columns, such as a missing client_addr on a local socket, become empty strings.
    /// </summary>
    private static string Campo(NpgsqlDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    /// <summary>Nome do computador e endereço de uma conexão, para as mensagens.</summary>
    internal static string Descrever(string aplicacao, string ip)
    {
        // Example: "Obveria Commerce 2 - CAIXA1 (x)" with an empty ip gives "CAIXA1". An empty
        // name with an empty ip gives "outro computador (versão anterior do programa)".
        var traco = aplicacao.IndexOf(" - ", StringComparison.Ordinal);
        if (!aplicacao.StartsWith(PrefixoAplicacao, StringComparison.Ordinal) || traco < 0)
            return (ip.Length > 0 ? ip : "outro computador") +
                   (aplicacao.Length > 0 ? $" ({aplicacao})" : " (versão anterior do programa)");
        // Takes everything after " - " and then drops the last " (" suffix, if there is one.
        var nome = aplicacao[(traco + 3)..];
        var parentese = nome.LastIndexOf(" (", StringComparison.Ordinal);
        if (parentese > 0)
            nome = nome[..parentese];
        return ip.Length > 0 ? $"{nome} ({ip})" : nome;
    }

    private static List<string> CaixasAbertos(NpgsqlConnection con)
    {
        // Both tables are joined, so either one missing means no list.
        if (!Existe(con, "caixas") || !Existe(con, "usuarios"))
            return [];
        // One line per open register: terminal, the user who opened it, and the opening time in
        // local time.
        return LerTextos(con,
            "SELECT c.terminal, u.nome, c.criado_em FROM caixas c JOIN usuarios u ON u.id = c.usuario_abertura_id " +
            "WHERE c.fechado_em IS NULL ORDER BY c.terminal",
            r => $"{r.GetString(0)} · {r.GetString(1)} · desde {r.GetDateTime(2).ToLocalTime():dd/MM HH:mm}");
    }

    /// <summary>
    /// Publishes the state and this terminal on the "manutencao" channel through Eventos.Notificar.
    /// </summary>
    internal static void Avisar(NpgsqlConnection con, string estado) =>
        Eventos.Notificar(con, "manutencao", new { estado, por = Banco.Terminal });

    /// <summary>Confere os saldos depois da atualização e registra o que precisou de correção ou de conferência.</summary>
    internal static void Conferir(NpgsqlConnection con, int? usuarioId)
    {
        try
        {
            if (Existe(con, "saldos_deposito"))
            {
                // SqlRepararDepositos defines a temporary function and calls it. For each product
                // whose deposit balances don't add up to estoque_atual, the default deposit gets
                // estoque_atual minus the other deposits; if that would be negative, the other
                // positive balances are reduced first, in deposit order. Example: stock 10 with
                // other deposits of 4 and 9 gives a target of -3, so the first deposit loses 3
                // (down to 1) and the default is set to 0. It returns the number of products
                // changed, or 0 when there is no default deposit.
                var corrigidos = Convert.ToInt32(Escalar(con, SqlRepararDepositos) ?? 0);
                if (corrigidos > 0)
                    Auditoria.Registrar(usuarioId, "Saldos por depósito corrigidos",
                        $"{corrigidos} produto(s) com a soma dos depósitos diferente do estoque", "Desktop");
            }
            // Only reports products whose active lots exceed the stock, with negative stock
            // counted as 0; nothing is changed.
            if (Existe(con, "lotes"))
                AuditarLista(con, usuarioId, "Lotes acima do estoque (conferir)", """
                    SELECT p.codigo FROM produtos p JOIN (SELECT produto_id, sum(quantidade) AS q FROM lotes WHERE ativo GROUP BY produto_id) l ON l.produto_id = p.id
                     WHERE p.controla_lote AND l.q > greatest(p.estoque_atual, 0) ORDER BY p.codigo
                    """);
            // Checked only when vendas already has taxa_entrega, because the query uses that
            // column.
            if (Escalar(con, "SELECT 1 FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = 'vendas' AND column_name = 'taxa_entrega'") is not null)
                AuditarLista(con, usuarioId, "Vendas de pedido com total divergente (conferir)", """
                    SELECT v.id::text FROM vendas v JOIN (SELECT venda_id, sum(total) AS s FROM venda_itens GROUP BY venda_id) i ON i.venda_id = v.id
                     WHERE v.pedido_id IS NOT NULL AND v.subtotal <> i.s + v.taxa_entrega ORDER BY v.id
                    """);
        }
        catch (Exception ex)
        {
            // Errors in the checks are logged, not thrown, so they never make a finished upgrade
            // look failed.
            Auditoria.Registrar(usuarioId, "Conferência depois da atualização não concluída", ex.GetBaseException().Message, "Desktop");
        }
    }

    private static void AuditarLista(NpgsqlConnection con, int? usuarioId, string acao, string sql)
    {
        // Each row's first column is read as text; duplicates are removed.
        var itens = LerTextos(con, sql, r => r.GetString(0));
        // Logs the count and at most the first 100 items.
        if (itens.Count > 0)
            Auditoria.Registrar(usuarioId, acao, $"{itens.Count}: {string.Join(", ", itens.Take(100))}", "Desktop");
    }

    /// <summary>Conexão própria, fora do pool, que não pode ser reaberta depois de cair.</summary>
    internal static NpgsqlConnection Abrir()
    {
        // Pooling is off so that Dispose really closes the server session and its advisory locks.
        // The server keepalives (30 s idle, then 3 probes 10 s apart) let the server notice a dead
        // client after about 60 s and release its locks.
        var builder = new NpgsqlConnectionStringBuilder(Banco.ConnectionString) { Pooling = false, KeepAlive = 15, CommandTimeout = 0 };
        builder.Options += " -c tcp_keepalives_idle=30 -c tcp_keepalives_interval=10 -c tcp_keepalives_count=3";
        var con = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            con.Open();
        }
        catch
        {
            // Disposes the half-built connection before rethrowing, so a failed open leaves
            // nothing behind.
            con.Dispose();
            throw;
        }
        // Added after the first Open, so only a reopen trips it. A reopened session would lack
        // this session's advisory locks and obveria.manutencao.
        con.StateChange += (_, e) =>
        {
            // Throwing from the handler makes any automatic or explicit reopen fail.
            if (e.CurrentState == System.Data.ConnectionState.Open)
                throw new InvalidOperationException("a conexão com o servidor caiu.");
        };
        return con;
    }

    /// <summary>
    /// Errors from Dispose are swallowed so that cleanup in finally blocks never hides the original
    /// exception.
    /// </summary>
    internal static void Fechar(NpgsqlConnection con) => SemFalhar(con.Dispose);

    /// <summary>
    /// The context shares the given connection, so migrations run in the same session that holds
    /// the locks and settings.
    /// </summary>
    internal static AppDbContext Contexto(NpgsqlConnection con) =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(con).UseSnakeCaseNamingConvention().Options);

    /// <summary>
    /// Calls an advisory lock function with the (Classe, chave) pair and returns its boolean
    /// result.
    /// </summary>
    internal static bool Tentar(NpgsqlConnection con, string funcao, int chave) =>
        (bool)Escalar(con, $"SELECT {funcao}({Classe}, {chave})")!;

    internal static void Executar(NpgsqlConnection con, string sql)
    {
        using var cmd = new NpgsqlCommand(sql, con);
        cmd.ExecuteNonQuery();
    }

    private static object? Escalar(NpgsqlConnection con, string sql)
    {
        using var cmd = new NpgsqlCommand(sql, con);
        var valor = cmd.ExecuteScalar();
        // A NULL value and an empty result both come back as null.
        return valor is null or DBNull ? null : valor;
    }

    /// <summary>
    /// to_regclass gives NULL for a relation that doesn't exist, so this tests whether the name
    /// resolves in the search path.
    /// </summary>
    private static bool Existe(NpgsqlConnection con, string tabela) =>
        Escalar(con, $"SELECT to_regclass('{tabela}')::text") is not null;

    private static List<string> LerTextos(NpgsqlConnection con, string sql, Func<NpgsqlDataReader, string> linha)
    {
        using var cmd = new NpgsqlCommand(sql, con);
        using var r = cmd.ExecuteReader();
        var textos = new List<string>();
        while (r.Read())
            textos.Add(linha(r));
        // Duplicate lines are removed before the list is returned.
        return textos.Distinct().ToList();
    }

    internal static void SemFalhar(Action acao)
    {
        // Every exception is ignored; it is used only for steps whose failure must not change the
        // result.
        try { acao(); }
        catch { }
    }
}
