/*
 * Decides whether the store's license key is valid today and installs or removes it. The state
 * lives in three `configuracoes` rows: the installation record, the key text and a record of dates
 * and state. `Ler` fetches the server clock and those rows in one query, and `Montar` evaluates
 * them into a `Quadro` without writing anything. Every write opens a transaction and advisory lock
 * through `Travar`, then runs one or more `Aplicar` passes. The caller saves and commits, then
 * calls `Modulos.Recarregar`. A separate advisory lock limits open cash registers, and
 * `AoRestaurar` merges the rows after a backup restore so that dates and key emission do not move
 * back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using PrireFen.Dominio;
using PrireFen.Dominio.Licenciamento;

namespace PrireFen.Dados.Servicos;

/// <summary>Instalação e avaliação da licença da loja (<see cref="Modulos.Licenca"/> é o veredicto
/// pronto). Tudo que instala ou remove a chave passa por aqui, sob uma trava do banco.</summary>
public static partial class Licencas
{
    /// <summary>
    /// The three configuration keys below all start with this prefix.
    /// </summary>
    public const string PrefixoChaves = "licenca.";
    public const string ChaveInstalacao = "licenca.instalacao";
    public const string ChaveLicenca = "licenca.chave";
    public const string ChaveEstado = "licenca.estado";

    public const int DiasAvaliacao = 30;
    public const int DiasAtivacao = 60;
    public const int DiasAviso = 30;
    public const int DiasAvisoAvaliacao = 7;
    public const int DiasTetoBloqueio = 3;
    public const int HoraTetoBloqueio = 5;
    /// <summary>Horas depois do último fechamento de caixa para a loja contar como fechada.</summary>
    public const int HorasDepoisDoFechamento = 2;

    public const int DiasToleranciaEmissao = 2;

    /// <summary>Número usado no link de contato por WhatsApp.</summary>
    public const string WhatsAppObveria = "5500000000000";

    /// <summary>
    /// `SubirVersaoMinima` writes this into `schema.versao_minima_cliente` only when it is higher
    /// than the stored value. If it does not parse as a `System.Version`, nothing is written.
    /// </summary>
    public const string VersaoMinimaCliente = "0.8.0";

    // entradas do log (aba Auditoria) que contam o que aconteceu com a chave
    public const string AcaoInstalada = "Licença instalada";
    public const string AcaoRecusada = "Licença recusada";
    public const string AcaoRemovida = "Licença removida";
    /// <summary>
    /// `Aplicar` looks up the oldest log entry whose action is exactly this text to recover the
    /// first registration date and history flag. Changing the text makes earlier entries invisible
    /// to that lookup.
    /// </summary>
    public const string AcaoInstalacaoRegistrada = "Licença: instalação registrada";
    public const string AcaoInstalacaoDeNovo = "Licença: instalação registrada de novo";
    public const string AcaoRegistroAlterado = "Licença: registro alterado fora do programa";
    public const string AcaoAvaliacaoEncerrada = "Licença: avaliação encerrada";
    public const string AcaoVencidaBloqueada = "Licença vencida: módulos bloqueados";
    public const string AcaoEmCarencia = "Licença em carência";
    public const string AcaoMantida = "Licença mantida depois da restauração";
    /// <summary>
    /// Origin recorded on log entries that the program writes by itself rather than on behalf of a
    /// user.
    /// </summary>
    private const string OrigemSistema = "Sistema";

    /// <summary>Trava das gravações da licença (banco inteiro, um dono por vez).</summary>
    private const long Trava = 424260L;
    /// <summary>Trava da corrida pelas vagas de caixa da licença.</summary>
    private const long TravaCaixas = 424261L;

    /// <summary>
    /// Single-entry cache of the last parsed key. It is replaced as a whole record through
    /// `Volatile`, so a reader always sees text, key set and result that belong together.
    /// </summary>
    private static ChaveLida _ultimaLida;
    private sealed record ChaveLida(string Texto, IReadOnlyList<ECDsa> Chaves, LicencaDados Dados,
        MotivoLicenca? Motivo);

    /// <summary>
    /// Server code cached together with the connection string it was read for.
    /// </summary>
    private static Servidor _servidor;
    private sealed record Servidor(string Conexao, string Codigo);

    /// <summary>
    /// One snapshot of the server clock and the raw license rows, all taken by the same query.
    /// </summary>
    internal sealed record Leitura(DateTime AgoraUtc, DateTime AgoraLocal, string Ativos,
        string Instalacao, string Chave, string Estado)
    {
        /// <summary>
        /// Local calendar date as the database session reports it, before any correction by the
        /// stored floor.
        /// </summary>
        internal DateOnly Bruto => DateOnly.FromDateTime(AgoraLocal);
        /// <summary>
        /// Offset between session-local time and UTC, rounded to whole minutes. For example, local
        /// 09:00 against UTC 12:00 gives −180 minutes. Under the test clock both times are equal,
        /// so the offset is zero.
        /// </summary>
        internal TimeSpan Fuso => TimeSpan.FromMinutes(Math.Round((AgoraLocal - AgoraUtc).TotalMinutes));
    }

    /// <summary>
    /// Evaluated picture of the license. `PrecisaSincronizar` is true when the stored rows differ
    /// from what a write pass would leave.
    /// </summary>
    internal sealed record Quadro(HashSet<string> Ligados, SituacaoLicenca Situacao,
        RegistroInstalacao Instalacao, RegistroEstado Estado, bool EstadoAdulterado,
        LicencaDados LicencaDaLoja, MotivoLicenca? Problema, DateOnly Piso, bool PrecisaSincronizar);

    /// <summary>
    /// Raw text of the three rows. Record equality compares all three strings, which is how
    /// `AoRestaurar` detects that nothing changed.
    /// </summary>
    internal sealed record Linhas(string Instalacao, string Chave, string Estado);

    /// <summary>
    /// Public keys are loaded once from the embedded resource. A missing resource or a
    /// `FormatException` gives an empty list, which makes `SemChaveDeProducao` true.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ECDsa>> Embutidas = new(() =>
    {
        try
        {
            using var recurso = typeof(Licencas).Assembly.GetManifestResourceStream("licenca.chave-publica.txt");
            if (recurso == null)
            {
                return Array.Empty<ECDsa>();
            }

            using var leitor = new StreamReader(recurso);
            return ChavesPublicas.Ler(leitor.ReadToEnd());
        }
        catch (FormatException)
        {
            return Array.Empty<ECDsa>();
        }
    });

    /// <summary>
    /// Serializes all use of the `ECDsa` key objects (parsing keys and reading their ids) across
    /// threads.
    /// </summary>
    private static readonly object TravaChaves = new();
    /// <summary>
    /// Installation ids already reported as altered during this process. The set is locked on
    /// itself.
    /// </summary>
    private static readonly HashSet<Guid> InstalacoesDenunciadas = new();

    /// <summary>Código do servidor PostgreSQL em uso, quando já lido para a conexão atual.</summary>
    private static string CodigoDoServidor
    {
        get
        {
            // A cached code that belongs to another connection string is treated as unknown (null)
            // until `LerServidor` runs for the current one.
            var servidor = Volatile.Read(ref _servidor);
            if (servidor == null || servidor.Conexao != Banco.ConnectionString)
            {
                return null;
            }

            return servidor.Codigo;
        }
    }

    /// <summary>Lê o identificador do servidor uma vez por conexão.</summary>
    private static void LerServidor(AppDbContext db)
    {
        var conexao = Banco.ConnectionString;
        var atual = Volatile.Read(ref _servidor);

        // A cached entry counts even when its code is null, so a failed read is not retried until
        // the connection string changes.
        if (atual != null && atual.Conexao == conexao)
        {
            return;
        }

        string codigo = null;

        try
        {
            // Reads the cluster's `system_identifier` from `pg_control_system()`. Only PostgreSQL
            // errors, such as missing privileges, are swallowed; any other exception propagates
            // and nothing is cached.
            var identificador = db.Database
                .SqlQuery<string>($"SELECT system_identifier::text AS \"Value\" FROM pg_control_system()")
                .AsEnumerable()
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(identificador))
            {
                codigo = CodigoInstalacao.DeServidor(identificador);
            }
        }
        catch (Exception ex) when (ex.GetBaseException() is PostgresException)
        {
            // sem acesso ao identificador: segue sem código do servidor
        }

        // The result is cached even when the code is null.
        Volatile.Write(ref _servidor, new Servidor(conexao, codigo));
    }

    /// <summary>
    /// Test hooks: the first replaces the embedded keys, and the second overrides both clocks read
    /// in `Ler`.
    /// </summary>
    internal static IReadOnlyList<ECDsa> ChavesDeTeste { get; set; }
    internal static Func<DateTime> RelogioDeTeste { get; set; }
    private static IReadOnlyList<ECDsa> Chaves => ChavesDeTeste ?? Embutidas.Value;

    /// <summary>
    /// True when no public key is loaded. In that case `Conferir` and `Instalar` refuse every key,
    /// and `PodeTransitar` stops state transitions and blocks from being recorded.
    /// </summary>
    public static bool SemChaveDeProducao => Chaves.Count == 0;

    /// <summary>Para exibir no suporte: os ids das chaves públicas que o programa carrega.</summary>
    public static string IdDaChaveDoPrograma
    {
        get
        {
            lock (TravaChaves)
            {
                return string.Join(", ", Chaves.Select(ChavesPublicas.Id));
            }
        }
    }

    private static readonly System.Globalization.CultureInfo Br =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Lê a chave uma vez e guarda o resultado enquanto o texto e o conjunto de chaves
    /// forem os mesmos.</summary>
    private static (LicencaDados, MotivoLicenca?) LerChave(string texto)
    {
        // A blank or missing key means no key and no problem. This result is not cached.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return (null, null);
        }

        var chaves = Chaves;
        var guardada = Volatile.Read(ref _ultimaLida);
        // A cache hit needs the same text and the very same key-list instance, compared by
        // reference. Setting `ChavesDeTeste` therefore invalidates the cache.
        if (guardada != null && guardada.Texto == texto && ReferenceEquals(guardada.Chaves, chaves))
        {
            return (guardada.Dados, guardada.Motivo);
        }

        (LicencaDados, MotivoLicenca?) lida;

        // Only `LicencaInvalidaException` becomes a reason. Any other exception propagates and
        // leaves the cache as it was.
        try
        {
            lock (TravaChaves)
            {
                lida = (LicencaCodec.Ler(texto, chaves), null);
            }
        }
        catch (LicencaInvalidaException ex)
        {
            lida = (null, ex.Motivo);
        }

        // Failed reads are cached too, so an invalid key is not parsed again on every evaluation.
        Volatile.Write(ref _ultimaLida, new ChaveLida(texto, chaves, lida.Item1, lida.Item2));
        return lida;
    }

    /// <summary>A licença de hoje (o que <see cref="Modulos.Licenca"/> mostra).</summary>
    public static SituacaoLicenca Atual => Modulos.Licenca;

    /// <summary>Lê numa consulta só a hora do servidor e os registros da licença.</summary>
    private static Leitura Ler(AppDbContext db)
    {
        var con = (NpgsqlConnection)db.Database.GetDbConnection();
        // `aberta` is true when this method opened the connection itself and therefore must close
        // it.
        var aberta = con.State != ConnectionState.Open;

        if (aberta)
        {
            db.Database.OpenConnection();
        }

        try
        {
            // One round trip returns `now()`, `localtimestamp` and four configuration values,
            // using the current transaction when there is one. Entity Framework changes become
            // visible here only after `SaveChanges`, which is why `Instalar` saves before reading
            // again.
            using var cmd = new NpgsqlCommand(
                "SELECT now(), localtimestamp, " +
                "(SELECT valor FROM configuracoes WHERE chave = 'modulos.ativos'), " +
                $"(SELECT valor FROM configuracoes WHERE chave = '{ChaveInstalacao}'), " +
                $"(SELECT valor FROM configuracoes WHERE chave = '{ChaveLicenca}'), " +
                $"(SELECT valor FROM configuracoes WHERE chave = '{ChaveEstado}')",
                con, (NpgsqlTransaction)db.Database.CurrentTransaction?.GetDbTransaction());

            using var r = cmd.ExecuteReader();
            // A `SELECT` with no `FROM` always yields exactly one row, so `Read` is not checked.
            r.Read();

            string Ingreso(int i) => r.IsDBNull(i) ? null : r.GetString(i);

            // `now()` is taken as UTC; `localtimestamp` is kept as an unzoned local time.
            var agora = DateTime.SpecifyKind(r.GetDateTime(0), DateTimeKind.Utc);
            var local = DateTime.SpecifyKind(r.GetDateTime(1), DateTimeKind.Unspecified);

            if (RelogioDeTeste is { } relogio)
            {
                agora = local = DateTime.SpecifyKind(relogio(), DateTimeKind.Unspecified);
            }

            return new Leitura(
                agora, local,
                Ingreso(2), Ingreso(3), Ingreso(4), Ingreso(5));
        }
        finally
        {
            if (aberta)
            {
                db.Database.CloseConnection();
            }
        }
    }

    /// <summary>
    /// A null value (row absent) turns on the two default modules. Otherwise the value is split on
    /// commas, trimmed and stripped of empty items, so "a, ,b" gives {a, b}. An empty string gives
    /// an empty set.
    /// </summary>
    internal static HashSet<string> LigadosDe(string valor)
        => valor == null
            ? new HashSet<string> { "financeiro", "estoque_avancado" }
            : valor.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>O que vale hoje, dado o que está gravado e o relógio do computador principal.
    /// Não grava nada.</summary>
    internal static Quadro Montar(Leitura l)
    {
        var ligados = LigadosDe(l.Ativos);
        var loja = RegistroInstalacao.Ler(l.Instalacao);

        // Sem registro nenhum a leitura só anuncia o que existe e pede sincronismo.
        if (loja == null)
        {
            // With no installation record, the result is a provisional trial with all modules and
            // the raw date as floor, and it asks for a sync, which creates the record.
            return new Quadro(ligados, Provisoria(l.Bruto), null, null, false,
                null, null, l.Bruto, true);
        }

        // The state record is read against this installation's id. `estadoAdulterado` reports a
        // record that exists but does not check out.
        var estado = RegistroEstado.Ler(l.Estado, loja.Id, out bool estadoAdulterado);
        var (chave, problema) = LerChave(l.Chave);
        var daLoja = DaLoja(chave, loja);

        // The floor is also raised to the day before the key's local emission. For example, if the
        // key was emitted on day 10 and the clock reads day 5, the floor becomes day 9.
        var piso = PisoNovo(estado, loja, l.Bruto);
        if (daLoja != null)
        {
            piso = Maior(piso, AvaliadorLicenca.EmissaoLocal(daLoja, l.Fuso).AddDays(-1));
        }
        var s = Avaliar(l, loja, estado, chave, problema, piso);

        // Sincronizar mexe no banco: só quando há diferença a corrigir.
        var desalinhado = estado == null
            || estado.Piso != piso
            || estado.Bruto != l.Bruto
            || s.BloqueioPendente
            || (PodeTransitar(problema) && estado.Estado != (int)s.Estado);

        return new Quadro(ligados, s, loja, estado, estadoAdulterado, daLoja, problema, piso, desalinhado);
    }

    /// <summary>
    /// Trial with all modules on, marked unavailable. It is used before any record exists and by
    /// `Indisponivel`, which uses the local machine's date instead of the server's.
    /// </summary>
    private static SituacaoLicenca Provisoria(DateOnly hoje) => new()
    {
        Estado = EstadoLicenca.Avaliacao, TodosOsModulos = true,
        Hoje = hoje, DataDoComputadorPrincipal = hoje,
        Disponivel = false, SemChaveDeProducao = SemChaveDeProducao,
    };

    /// <summary>O que as telas exibem enquanto a licença não pôde ser lida.</summary>
    internal static SituacaoLicenca Indisponivel
        => Provisoria(DateOnly.FromDateTime(DateTime.Today));

    /// <summary>A chave só vale de verdade se for desta instalação e não estiver cancelada.</summary>
    private static LicencaDados DaLoja(LicencaDados lic, RegistroInstalacao inst)
        => lic != null
           && lic.Instalacao == CodigoInstalacao.De(inst.Id)
           && !LicencasCanceladas.Ids.Contains(lic.Id)
            ? lic : null;

    private static DateOnly Maior(DateOnly a, DateOnly b) => a > b ? a : b;

    /// <summary>Piso da data vigente: nunca recua com o relógio do computador principal.</summary>
    private static DateOnly PisoNovo(RegistroEstado estado, RegistroInstalacao inst, DateOnly bruto)
    {
        // With no state record, an intact installation never gets a floor before its creation
        // date; an altered one uses the raw date.
        if (estado == null)
        {
            return inst.Integra
                ? Maior(bruto, inst.CriadaEm)
                : bruto;
        }

        if (bruto >= estado.Piso)
        {
            return bruto;                           // o computador principal andou para a frente
        }

        // The clock is behind the floor. If it shows the same raw date as last time, the floor
        // stays; each new raw date seen while behind adds one day. Example: floor day 10 with
        // stored raw day 8. Reading day 8 again keeps 10; reading day 9 next gives 11.
        return bruto == estado.Bruto
            ? estado.Piso
            : estado.Piso.AddDays(1);
    }

    /// <summary>Avalia a situação com a data efetiva (a do relógio ou, se ele recuou, o piso).</summary>
    private static SituacaoLicenca Avaliar(Leitura l, RegistroInstalacao inst,
        RegistroEstado estado, LicencaDados lic, MotivoLicenca? problema, DateOnly piso) => AvaliadorLicenca.Avaliar(
        new AvaliadorLicenca.Entrada(
            Agora: l.Bruto >= piso ? l.AgoraLocal : piso.ToDateTime(TimeOnly.FromDateTime(l.AgoraLocal)),
            Hoje: piso,
            Instalacao: inst.Id,
            InstalacaoCriadaEm: inst.CriadaEm,
            InstalacaoIntegra: inst.Integra,
            LojaJaExistia: inst.LojaJaExistia,
            Licenca: lic,
            ProblemaDaChave: problema,
            BloqueioAplicado: estado?.Bloqueio,
            CaixasDaUltimaLicenca: estado?.Caixas ?? 0,
            DataDoServidor: l.Bruto,
            SemChaveDeProducao: SemChaveDeProducao,
            CodigoServidor: CodigoDoServidor));

    /// <summary>
    /// Transitions are recorded only with a production key loaded and a key not judged adulterated.
    /// </summary>
    private static bool PodeTransitar(MotivoLicenca? problema)
        => !SemChaveDeProducao && problema != MotivoLicenca.Adulterada;

    /// <summary>
    /// Written into the registration log entry and later matched with `Contains` to recover whether
    /// the store already had data. Changing it loses that flag for older entries.
    /// </summary>
    private const string MarcaJaExistia = "loja que já funcionava antes desta versão";

    internal static Quadro Carregar()
    {
        // When there is no installation record, one sync is run and the rows are read again.
        // Because `Sincronizar` swallows errors, the second read may still have no record.
        var q = LerQuadro();

        if (q.Instalacao != null)
        {
            return q;
        }

        Sincronizar();
        return LerQuadro();
    }

    private static Quadro LerQuadro()
    {
        using var db = Banco.Criar();
        return Montar(Ler(db));
    }

    public static void Sincronizar()
    {
        // Every exception is swallowed here; `SincronizarAgora` is the variant that lets them
        // through.
        try { SincronizarAgora(); }
        catch { }   // a próxima leitura acomoda
    }

    /// <summary>Como <see cref="Sincronizar"/>, mas diz se algo mudou.</summary>
    internal static bool SincronizarAgora()
    {
        // Nothing is written unless the database watcher reports the normal state.
        if (VigiaBanco.Estado != EstadoBanco.Normal)
        {
            return false;
        }

        using var db = Banco.Criar();
        // The server code is refreshed first so that evaluations in this pass include it.
        LerServidor(db);

        // A cheap read without the lock filters out the common case. `Aplicar` then reads again
        // under the lock, because another process may have synced in between.
        if (!Montar(Ler(db)).PrecisaSincronizar)
        {
            return false;
        }

        using var trava = Travar(db);
        var mudou = Aplicar(db, Ler(db), null, null, false, out _);

        // Saving and then committing also releases the advisory lock, which lives until the
        // transaction ends.
        db.SaveChanges();
        trava.Commit();

        if (mudou)
        {
            // Modules are reloaded only when a row actually changed.
            Modulos.Recarregar();
        }
        return mudou;
    }

    /// <summary>Abre a transação e toma a trava das gravações da licença.</summary>
    private static IDbContextTransaction Travar(AppDbContext db)
    {
        // The returned transaction owns the lock. Commit or dispose releases it, and the caller
        // must keep the transaction open for the whole pass.
        var tx = db.Database.BeginTransaction();

        try
        {
            // espera até 2 s pela trava e erra em vez de travar o sistema
            db.Database.ExecuteSqlRaw("SET LOCAL lock_timeout = '2s'");
            // `pg_advisory_xact_lock` waits for other holders. The `SET LOCAL` timeout above makes
            // it fail after 2 s, and the catch then rolls back and rethrows.
            db.Database.ExecuteSql($"SELECT pg_advisory_xact_lock({Trava})");
            return tx;
        }
        catch
        {
            tx.Dispose();
            throw;
        }
    }

    private static void Gravar(AppDbContext db, string chave, string valor)
    {
        // `Find` returns an entity already tracked by this context, so repeated calls in one pass
        // edit the same row.
        var linha = db.Configuracoes.Find(chave);

        // A null value deletes the row if it exists.
        if (valor == null)
        {
            if (linha != null)
            {
                db.Configuracoes.Remove(linha);
            }
            return;
        }

        if (linha == null)
        {
            db.Configuracoes.Add(new Configuracao { Chave = chave, Valor = valor });
        }
        else
        {
            linha.Valor = valor;
        }
    }

    /// <summary>Uma passada do dono: grava instalação, chave e estado com a hora e a data que
    /// a leitura do banco trouxe.</summary>
    private static bool Aplicar(AppDbContext db, Leitura l,
        LicencaDados nova, string textoDaNova, bool remover, out Quadro depois)
    {
        var mudou = false;
        var bruto = l.Bruto;

        // 1) o registro da instalação
        var instaladaAgora = RegistroInstalacao.Ler(l.Instalacao);
        // Recorded before the record is created below. A newly created installation then ignores
        // any leftover state row, and no "altered" log entry is written for it.
        var semRegistro = instaladaAgora == null;

        if (instaladaAgora == null)
        {
            var anterior = db.Logs.AsNoTracking()
                .Where(x => x.Acao == AcaoInstalacaoRegistrada)
                .OrderBy(x => x.Id)
                .Select(x => new { x.CriadoEm, x.Detalhes })
                .FirstOrDefault();

            // Emission is the earlier of today and the local date of the first registration entry.
            // For example, an entry at 01:30 UTC with a −3 h offset falls on the previous local
            // day.
            var emissao = bruto;
            if (anterior != null)
            {
                var registradaEm = DateOnly.FromDateTime(anterior.CriadoEm + l.Fuso);
                if (registradaEm < bruto)
                {
                    emissao = registradaEm;
                }
            }

            // With an earlier entry, the history flag comes from its marker text. Otherwise it
            // depends on whether any register or sale already exists.
            var temHistorico = anterior != null
                ? anterior.Detalhes?.Contains(MarcaJaExistia, StringComparison.Ordinal) == true
                : db.Caixas.AsNoTracking().Any() || db.Vendas.AsNoTracking().Any();

            // A new id is generated every time. Keys issued for an earlier installation code
            // therefore stop matching in `DaLoja`.
            instaladaAgora = new RegistroInstalacao(Guid.NewGuid(), emissao, temHistorico, true);
            Gravar(db, ChaveInstalacao, instaladaAgora.Texto());
            Auditoria.Registrar(db, null,
                anterior == null ? AcaoInstalacaoRegistrada : AcaoInstalacaoDeNovo,
                $"Código da instalação {CodigoInstalacao.Formatar(CodigoInstalacao.De(instaladaAgora.Id))} · " +
                (temHistorico ? MarcaJaExistia : "loja nova"),
                OrigemSistema);
            mudou = true;
        }
        else if (!instaladaAgora.Integra)
        {
            // denuncia cada instalação alterada uma vez só por execução
            if (PodeTransitar(null))
            {
                bool primeiraVez;
                lock (InstalacoesDenunciadas)
                {
                    // `Add` returns false for an id already in the set, so each altered
                    // installation is logged once per process.
                    primeiraVez = InstalacoesDenunciadas.Add(instaladaAgora.Id);
                }

                if (primeiraVez)
                {
                    Auditoria.Registrar(db, null, AcaoRegistroAlterado,
                        "Registro da instalação (licenca.instalacao)", OrigemSistema);
                }
            }
        }

        // 2) o registro de estados
        var estado = RegistroEstado.Ler(semRegistro ? null : l.Estado,
            instaladaAgora.Id, out bool estadoAdulterado);

        // 3) a chave gravada
        LicencaDados lida;
        MotivoLicenca? problemaDaNova;

        // On removal the stored key is not parsed, so it cannot influence the evaluation that
        // follows.
        if (remover)
        {
            lida = null;
            problemaDaNova = null;
        }
        else
        {
            var encontrada = LerChave(l.Chave);
            lida = encontrada.Item1;
            problemaDaNova = encontrada.Item2;
        }

        // 4) sem registro de estados: reconstrói a emissão e as vagas a partir do log
        bool tinhaEstado = estado != null;
        // The state record is missing or was rejected. Key emission and register slots are rebuilt
        // from the installation log, so a deleted record does not reset them to zero.
        if (estado == null)
        {
            var (maiorEmissao, maiorVaga) = RecuperarDaAuditoria(db);

            var daLojaAgora = DaLoja(lida, instaladaAgora);

            // The currently stored key wins when its emission is at least the highest one found in
            // the log.
            if (daLojaAgora != null && daLojaAgora.Emissao >= maiorEmissao)
            {
                maiorEmissao = daLojaAgora.Emissao;
                maiorVaga = daLojaAgora.MaxCaixas;
            }

            // The rebuilt record starts with state 0 and no block date.
            estado = new RegistroEstado(
                PisoNovo(null, instaladaAgora, bruto),
                bruto, maiorEmissao, 0,
                null, maiorVaga);

            // Logged only when an installation record already existed, meaning state was lost
            // rather than being created for the first time.
            if (!semRegistro && PodeTransitar(null))
            {
                Auditoria.Registrar(db, null,
                    AcaoRegistroAlterado,
                    estadoAdulterado ? "Registro de datas (licenca.estado) alterado"
                                     : "Registro de datas (licenca.estado) apagado",
                    OrigemSistema);
            }
        }

        // 5) ativação ou remoção da chave
        var pisoNovo = PisoNovo(tinhaEstado ? estado : null, instaladaAgora, bruto);

        if (nova != null)
        {
            // A key newer than any stored emission resets the floor to the raw server date. The
            // next steps still raise it to the day before the key's emission.
            if (nova.Emissao > estado.Emissao)
            {
                pisoNovo = bruto;
            }

            Gravar(db, ChaveLicenca, textoDaNova);
            // Emission never decreases. Register slots always follow the key being installed.
            estado = estado with
            {
                Emissao = Math.Max(estado.Emissao, nova.Emissao),
                Caixas = nova.MaxCaixas,
            };
            problemaDaNova = null;
            lida = nova;
            mudou = true;
        }
        else if (remover && l.Chave != null)
        {
            // Removal deletes the key row, but the state keeps its stored emission, so an older
            // key is still refused afterwards.
            Gravar(db, ChaveLicenca, null);
            mudou = true;
        }

        // 6) a situação que vale de fato
        var daLoja = DaLoja(lida, instaladaAgora);

        if (daLoja != null)
        {
            pisoNovo = Maior(pisoNovo, AvaliadorLicenca.EmissaoLocal(daLoja, l.Fuso).AddDays(-1));
        }

        // The state now carries the floor and raw date that `PisoNovo` compares against on the
        // next reading.
        estado = estado with { Piso = pisoNovo, Bruto = bruto };
        var s = Avaliar(l, instaladaAgora, estado, lida, problemaDaNova, pisoNovo);

        // 7) bloqueios e transições
        if (PodeTransitar(problemaDaNova))
        {
            // A pending block is applied only when the store counts as closed, and the stored
            // block date never moves back. The situation is then evaluated again with the block in
            // place.
            if (s != null && s.BloqueioPendente && s.PrazoEncerradoEm is { } venceu && LojaFechada(db, l))
            {
                estado = estado with
                {
                    Bloqueio = estado.Bloqueio > venceu ? estado.Bloqueio : venceu,
                };

                s = Avaliar(l, instaladaAgora, estado, lida, problemaDaNova, pisoNovo);
            }

            // When already blocked, the stored block date is raised to at least the deadline.
            if (s != null && s.Bloqueada && s.PrazoEncerradoEm is { } prazo && !(estado.Bloqueio >= prazo))
            {
                estado = estado with { Bloqueio = prazo };
            }

            var novoEstado = (int)s.Estado;

            // a transição desta leitura vira linha do log
            if (tinhaEstado && novoEstado != estado.Estado)
            {
                // Only changes from a previous stored state are logged. `AcaoDaTransicao` may
                // return nothing for a given state.
                if (AcaoDaTransicao(s) is { } mensagem)
                {
                    Auditoria.Registrar(db, null, mensagem.acao, mensagem.detalhes, OrigemSistema);
                }
            }

            estado = estado with { Estado = novoEstado };
        }

        // 8) grava o estado
        var texto = estado.Texto(instaladaAgora.Id);
        // The row is written only when its text changes, which keeps repeated passes from counting
        // as a change.
        if (texto != l.Estado)
        {
            Gravar(db, ChaveEstado, texto);
            mudou = true;
        }

        // Runs on every pass, so any write pass can raise the minimum client version.
        SubirVersaoMinima(db);

        // The resulting picture assumes everything was just written, so it reports no adulteration
        // and no sync needed.
        depois = new Quadro(
            LigadosDe(l.Ativos), s, instaladaAgora, estado, false,
            daLoja, problemaDaNova, pisoNovo,
            false);
        return mudou;
    }

    /// <summary>A loja conta como fechada quando não há caixa aberto e o último fechamento foi
    /// há pelo menos <see cref="HorasDepoisDoFechamento"/> horas (ou nunca houve).</summary>
    private static bool LojaFechada(AppDbContext db, Leitura l)
    {
        // An open register anywhere means the store is not closed.
        var caixaAberto = db.Caixas.AsNoTracking().Any(c => c.FechadoEm == null);

        if (caixaAberto)
        {
            return false;
        }

        // `Max` over a nullable column gives null when there are no registers, which counts as
        // never closed.
        var ultimo = db.Caixas.AsNoTracking().Max(c => c.FechadoEm);

        // For example, a register closed 3 h ago passes, since 3 h ≥ 2 h; one closed 1 h ago does
        // not.
        return ultimo == null || l.AgoraUtc - ultimo.Value >= System.TimeSpan.FromHours(HorasDepoisDoFechamento);
    }

    /// <summary>A linha do log que a mudança de estado gera, se houver.</summary>
    private static (string acao, string detalhes)? AcaoDaTransicao(SituacaoLicenca s)
    {
        string Fmt(DateOnly? data) => data?.ToString("dd/MM/yyyy", Br) ?? "-";

        switch (s.Estado)
        {
            case EstadoLicenca.EmCarencia:
                // Grace with a block still pending produces no log entry.
                return s.BloqueioPendente ? null
                    : (AcaoEmCarencia,
                       $"{s.Licenca?.Id} · venceu em {Fmt(s.ValidaAte)} · os módulos continuam até {Fmt(s.CarenciaAte)}");

            // This guarded case must stay above the plain `Bloqueada` case, or expired keys would
            // be logged as a finished trial.
            case EstadoLicenca.Bloqueada when s.Motivo == MotivoBloqueio.LicencaVencida:
                return (AcaoVencidaBloqueada,
                    $"{s.Licenca?.Id} · venceu em {Fmt(s.ValidaAte)} · carência até {Fmt(s.CarenciaAte)}. " +
                    "Vendas, caixa, cadastros, relatórios e backup continuam. Nenhum dado foi apagado.");

            case EstadoLicenca.Bloqueada:
                return (AcaoAvaliacaoEncerrada,
                    $"Prazo encerrado em {Fmt(s.PrazoEncerradoEm)}. Módulos opcionais bloqueados. " +
                    "Vendas, caixa, cadastros, relatórios e backup continuam. Nenhum dado foi apagado.");

            default:
                return null;
        }
    }

    /// <summary>
    /// Matches the tail that `Resumo` writes: a 14-digit zero-padded emission and up to three
    /// digits of registers. Any change to `Resumo`'s format makes this recovery find nothing.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"emissão (\d{14}) · caixas (\d{1,3})")]
    private static partial System.Text.RegularExpressions.Regex DadosDaAuditoria();

    /// <summary>A maior emissão e as vagas dela entre as últimas 200 instalações registradas no log.</summary>
    private static (long emissao, int caixas) RecuperarDaAuditoria(AppDbContext db)
    {
        // With no matching entries, the result is emission 0 and 0 registers.
        var melhor = (emissao: 0L, caixas: 0);

        // Only the 200 most recent entries for installed keys are scanned, newest first.
        foreach (var detalhes in db.Logs.AsNoTracking()
            .Where(x => x.Acao == AcaoInstalada)
            .OrderByDescending(x => x.Id)
            .Select(x => x.Detalhes)
            .Take(200))
        {
            if (detalhes == null)
            {
                continue;
            }

            var m = DadosDaAuditoria().Match(detalhes);

            if (!m.Success)
            {
                continue;
            }

            var emissao = long.Parse(m.Groups[1].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);

            // The comparison is strict, so on a tie the newest entry, seen first, keeps its
            // register count.
            if (emissao > melhor.emissao)
            {
                melhor = (emissao, int.Parse(m.Groups[2].ValueSpan, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return melhor;
    }

    /// <summary>Sobe a versão mínima de cliente gravada no banco, nunca a rebaixa.</summary>
    private static void SubirVersaoMinima(AppDbContext db)
    {
        var linha = db.Configuracoes.Find("schema.versao_minima_cliente");

        if (!Version.TryParse(VersaoMinimaCliente, out var nova))
        {
            return;
        }

        // An unparsable stored value is overwritten. For example, "0.9.0" stays as it is, while
        // "0.7.2" is replaced.
        if (linha?.Valor != null && Version.TryParse(linha.Valor, out var atual) && atual >= nova)
        {
            return;
        }

        if (linha == null)
        {
            db.Configuracoes.Add(new Configuracao
            {
                Chave = "schema.versao_minima_cliente",
                Valor = VersaoMinimaCliente,
            });
        }
        else
        {
            linha.Valor = VersaoMinimaCliente;
        }
    }

    private static void ExigirAdministrador(AppDbContext db, int usuarioId, string mensagem)
    {
        var u = db.Usuarios.AsNoTracking().FirstOrDefault(x => x.Id == usuarioId);

        // A missing, inactive or non-administrator user is refused with the given message.
        if (u == null || !u.Ativo || u.Perfil != PerfilUsuario.Administrador)
        {
            throw new RegraNegocioException(mensagem);
        }
    }

    /// <summary>Confere uma chave sem instalá-la.</summary>
    public static LicencaDados Conferir(string texto)
    {
        if (SemChaveDeProducao)
        {
            throw LicencaInvalidaException.De(MotivoLicenca.SemChaveDeProducao);
        }

        LicencaDados lic;
        // An invalid key throws from the codec here, before the database is touched.
        lock (TravaChaves)
        {
            lic = LicencaCodec.Ler(texto, Chaves);
        }

        var q = Carregar();

        // A missing or rejected state is rebuilt first, so validation compares against a real
        // stored emission.
        if (q.Estado == null || q.EstadoAdulterado)
        {
            Sincronizar();
            q = LerQuadro();
        }

        if (q.Instalacao == null)
        {
            throw new RegraNegocioException(
                "O banco de dados ainda não está pronto. Feche o programa, abra de novo " +
                "e tente outra vez.");
        }

        using var db = Banco.Criar();

        // Validation uses a fresh read taken without the lock and writes nothing.
        Validar(lic, Ler(db), q.Instalacao, q.Estado);

        return lic;
    }

    /// <summary>Se a chave é a mesma que já está instalada.</summary>
    public static bool JaInstalada(LicencaDados dados)
    {
        var atual = Atual.Licenca;
        // Compares with the cached verdict from `Modulos.Licenca`, by id and emission only.
        return atual != null && atual.Id == dados.Id && atual.Emissao == dados.Emissao;
    }

    /// <summary>Tudo que barra a chave, com a mensagem para o usuário.</summary>
    private static void Validar(LicencaDados dados, Leitura l, RegistroInstalacao inst, RegistroEstado estado)
    {
        var codigo = CodigoInstalacao.De(inst.Id);
        // A key newer than the stored emission is judged against the raw server date; otherwise
        // the date floor is used.
        var feita = estado == null || dados.Emissao > estado.Emissao
            ? l.Bruto                               // chave mais nova vale na hora
            : PisoNovo(estado, inst, l.Bruto);
        var bruto = Maior(
            feita,
            AvaliadorLicenca.EmissaoLocal(dados, l.Fuso).AddDays(-1));

        // The date used for checking is at least the day before the key's local emission, so a
        // clock slightly behind the emission is tolerated here.
        var recusa = AvaliadorLicenca.Recusar(dados, codigo, bruto, l.Bruto, l.Fuso);
        if (recusa is { } motivo)
        {
            throw motivo switch
            {
                MotivoLicenca.InstalacaoNaoConfere => new LicencaInvalidaException(motivo,
                    "Esta chave foi emitida para outra loja. O código desta instalação é " +
                    $"{CodigoInstalacao.Formatar(codigo)}: " +
                    "envie-o à Obveria para receber a chave certa."),
                MotivoLicenca.DataDoServidorDivergente => new LicencaInvalidaException(motivo,
                    $"A data do computador principal ({Fmt(l.Bruto)}) é anterior à emissão desta chave " +
                    $"({Fmt(AvaliadorLicenca.EmissaoLocal(dados, l.Fuso))}). Confira a data e a hora do Windows."),
                MotivoLicenca.VencidaComRelogioVoltado => new LicencaInvalidaException(motivo,
                    $"Esta chave venceu em {Fmt(dados.ValidaAte!.Value)}. Peça a renovação à Obveria."),
                _ => LicencaInvalidaException.De(motivo),
            };
        }

        // A lower emission is refused. An equal one passes, so the same key can be installed
        // again.
        if (estado != null && dados.Emissao < estado.Emissao)
        {
            throw new LicencaInvalidaException(MotivoLicenca.EmissaoMaisAntiga,
                $"Já existe uma chave mais nova instalada (emitida em {Fmt(DataDaEmissao(estado.Emissao, l.Fuso))}). " +
                "Esta não pode substituí-la.");
        }

        static string Fmt(DateOnly d) => d.ToString("dd/MM/yyyy", Br);
    }

    /// <summary>
    /// The emission is read as `yyyyMMddHHmmss` and shifted by the offset, so a stamp at 01:30 with
    /// −3 h lands on the previous day. A value that does not parse gives `DateOnly.MinValue`.
    /// </summary>
    private static DateOnly DataDaEmissao(long emissao, System.TimeSpan fuso)
        => System.DateTime.TryParseExact(emissao.ToString(System.Globalization.CultureInfo.InvariantCulture), "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dh)
            ? DateOnly.FromDateTime(dh + fuso)
            : DateOnly.MinValue;

    /// <summary>Módulos ativos hoje que a nova chave não inclui.</summary>
    public static IReadOnlyList<string> ModulosQueSaem(LicencaDados nova) =>
    [
        .. Modulos.Todos
            .Where(m => Modulos.Ativo(m.Chave) && !nova.Inclui(m.Chave))
            .Select(m => m.Nome),
    ];

    /// <summary>Instala a chave de licença: só administrador; confere e grava tudo numa transação.</summary>
    public static SituacaoLicenca Instalar(string texto, int usuarioId)
    {
        using var db = Banco.Criar();
        // The administrator check runs before any lock or write.
        ExigirAdministrador(db, usuarioId, "Somente administradores podem inserir a chave de licença.");
        VigiaBanco.ExigirGravacao(db);

        try
        {
            // This refusal sits inside the try, but the catch below does not log it.
            if (SemChaveDeProducao)
            {
                throw LicencaInvalidaException.De(MotivoLicenca.SemChaveDeProducao);
            }

            LicencaDados lic;
            lock (TravaChaves)
            {
                // A key that fails to parse is caught below and logged as refused.
                lic = LicencaCodec.Ler(texto, Chaves);
            }

            LerServidor(db);

            using var trava = Travar(db);
            // The first pass makes sure the installation and state records exist before the key is
            // validated against them.
            Aplicar(db, Ler(db), null, null, false, out var registrado);
            // Saved so that the next `Ler`, on the same transaction, sees the rows written by the
            // first pass.
            db.SaveChanges();

            // Validar fica depois do Aplicar(): a instalação já está registrada.
            var l = Ler(db);
            var inst = registrado.Instalacao;

            // A refusal here leaves the transaction uncommitted. Disposing it rolls back the first
            // pass as well.
            Validar(lic, l, inst, registrado.Estado);

            var atual = LerChave(l.Chave).Item1;

            if (atual != null
                && atual.Id == lic.Id
                && atual.Emissao == lic.Emissao
                && DaLoja(atual, inst) != null)
            {
                // Returning here also disposes the lock transaction without commit, so the first
                // pass is discarded.
                return Modulos.Licenca;      // a mesma chave já está instalada
            }

            // The second pass reuses the snapshot read after the first pass and writes the new
            // key.
            Aplicar(db, l, lic, LicencaCodec.Normalizar(texto), false, out _);
            // The summary text is what `RecuperarDaAuditoria` later parses for emission and
            // registers.
            Auditoria.Registrar(db, usuarioId, AcaoInstalada,
                Resumo(lic) + " · antes: " + (DaLoja(atual, inst)?.Id ?? "sem chave"),
                "Desktop");
            db.SaveChanges();
            trava.Commit();
        }
        catch (LicencaInvalidaException ex)
        {
            if (ex.Motivo != MotivoLicenca.SemChaveDeProducao)
            {
                Auditoria.Registrar(usuarioId, AcaoRecusada, ex.Message, "Desktop");
            }
            throw;
        }

        Modulos.Recarregar();
        return Modulos.Licenca;
    }

    /// <summary>
    /// The emission is zero-padded to 14 digits so that `DadosDaAuditoria` can match it.
    /// </summary>
    private static string Resumo(LicencaDados d) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{d.Id} · {d.Cliente} · plano {PlanosLicenca.Descrever(d.Plano, d.Modulos, m => Modulos.Todos.FirstOrDefault(t => t.Chave == m)?.Nome)}") +
        " · " + (d.ValidaAte == null ? "sem vencimento" : "válida até " + d.ValidaAte.Value.ToString("dd/MM/yyyy", Br)) +
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $" · emissão {d.Emissao:00000000000000} · caixas {d.MaxCaixas}");

    /// <summary>Remove a chave de licença instalada: só administrador.</summary>
    public static SituacaoLicenca Remover(int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirAdministrador(db, usuarioId, "Somente administradores podem remover a chave de licença.");
        VigiaBanco.ExigirGravacao(db);

        using (var trava = Travar(db))
        {
            var antes = Ler(db);

            // With no key stored, nothing is committed. The transaction is disposed, and modules
            // are still reloaded.
            if (antes.Chave != null)
            {
                // Can be null for a key that fails to parse; the log then says so.
                var lic = LerChave(antes.Chave).Item1;
                Aplicar(db, antes, null, null, true, out _);
                Auditoria.Registrar(db, usuarioId, AcaoRemovida,
                    lic == null ? "Chave que não valia para esta loja" : Resumo(lic),
                    "Desktop");
                db.SaveChanges();
                trava.Commit();
            }
        }

        Modulos.Recarregar();
        return Modulos.Licenca;
    }

    /// <summary>Abre a transação das vagas quando a licença limita os caixas e confere se há
    /// vaga. O chamador grava o caixa novo e faz o commit. Devolve null quando não há limite.</summary>
    internal static IDbContextTransaction ReservarVagaDeCaixa(AppDbContext db, string terminal)
    {
        // A limit of zero or less means no limit. No transaction is opened and null is returned.
        var max = Modulos.Licenca.MaxCaixas;

        if (max <= 0)
        {
            return null;
        }

        var tx = db.Database.BeginTransaction();

        try
        {
            // This lock is separate from the license-write lock, so reserving a register does not
            // wait on license writes. It is held until the caller commits or disposes.
            db.Database.ExecuteSql($"SELECT pg_advisory_xact_lock({TravaCaixas})");

            // caixas abertos em outros terminais que ainda dão sinal de vida
            var pendentes = db.Database.SqlQuery<string>($@"SELECT DISTINCT c.terminal AS ""Value"" FROM caixas c JOIN terminais t ON lower(t.nome) = lower(c.terminal)
WHERE c.fechado_em IS NULL AND lower(c.terminal) <> lower({terminal}) AND t.ultimo_batimento > clock_timestamp() - {TerminalServico.Ligado}
ORDER BY 1")
                .ToList();

            // For example, with a limit of 2 and two other live terminals holding open registers,
            // this terminal is refused.
            if (pendentes.Count >= max)
            {
                throw new RegraNegocioException(
                    $"A licença desta loja permite {(max == 1 ? "1 caixa aberto por vez" : $"{max} caixas abertos ao mesmo tempo")} " +
                    $"e já há {pendentes.Count} ({string.Join(", ", pendentes)}). Feche um deles " +
                    "ou chame o administrador.");
            }

            return tx;       // o chamador faz o commit depois de gravar o caixa novo
        }
        catch
        {
            tx.Dispose();
            throw;
        }
    }

    /// <summary>Só confere se há vaga de caixa, sem manter a transação.</summary>
    public static void ExigirVagaDeCaixa(AppDbContext db, string terminal)
    {
        // Disposing at once rolls back and releases the lock, so this only checks and reserves
        // nothing.
        using var _ = ReservarVagaDeCaixa(db, terminal);
    }

    /// <summary>Lê os três registros da licença na conexão e transação dadas.</summary>
    internal static Linhas LerLinhas(NpgsqlConnection con, NpgsqlTransaction tx)
    {
        string Ler(string chave)
        {
            using var cmd = new NpgsqlCommand("SELECT valor FROM configuracoes WHERE chave = @c", con, tx);
            cmd.Parameters.AddWithValue("c", chave);
            // A missing row gives null.
            return cmd.ExecuteScalar() as string;
        }

        return new Linhas(Ler(ChaveInstalacao), Ler(ChaveLicenca), Ler(ChaveEstado));
    }

    /// <summary>Depois de restaurar um backup, une os registros da licença de antes com os que
    /// chegaram: fica a instalação íntegra, a chave desta instalação com maior emissão e um
    /// estado que não recua. Devolve o texto para o log ou null quando nada mudou.</summary>
    internal static string AoRestaurar(NpgsqlConnection con, NpgsqlTransaction tx, Linhas antes)
    {
        var atuais = LerLinhas(con, tx);

        void Gravar(string chave, string valor)
        {
            // A null value deletes the row; otherwise it is inserted or updated in place.
            using var cmd = new NpgsqlCommand(valor == null
                ? "DELETE FROM configuracoes WHERE chave = @c"
                : "INSERT INTO configuracoes (chave, valor) VALUES (@c, @v) ON CONFLICT (chave) DO UPDATE SET valor = EXCLUDED.valor", con, tx);
            cmd.Parameters.AddWithValue("c", chave);

            if (valor != null)
            {
                cmd.Parameters.AddWithValue("v", valor);
            }
            cmd.ExecuteNonQuery();
        }

        var instalacaoAntes = RegistroInstalacao.Ler(antes.Instalacao);
        var instalacaoD = RegistroInstalacao.Ler(atuais.Instalacao);

        // An intact restored record wins. Otherwise the pre-restore record is used, and only if
        // that is missing the altered restored one.
        var instalacao = instalacaoD != null && instalacaoD.Integra
            ? instalacaoD
            : instalacaoAntes ?? instalacaoD;

        if (instalacao == null)
        {
            return null;         // nem o banco de antes nem o backup tinham registro
        }

        // When both records are intact, the earlier creation date is kept even if the restored
        // installation is chosen.
        if (instalacaoAntes != null && instalacaoAntes.Integra
            && instalacaoD != null && instalacaoD.Integra
            && instalacaoAntes.CriadaEm < instalacaoD.CriadaEm)
        {
            // a data de criação nunca avança com a restauração
            instalacao = instalacao with { CriadaEm = instalacaoAntes.CriadaEm };
        }

        var estadoAntes = instalacaoAntes == null ? null : RegistroEstado.Ler(antes.Estado, instalacaoAntes.Id, out _);
        var estadoDepois = instalacaoD == null ? null : RegistroEstado.Ler(atuais.Estado, instalacaoD.Id, out _);

        // Only state records from the chosen installation feed emission, block, situation and
        // registers.
        var estados = new[]
            {
                instalacaoAntes?.Id == instalacao.Id ? estadoAntes : null,
                instalacaoD?.Id == instalacao.Id ? estadoDepois : null,
            }
            .OfType<RegistroEstado>().ToList();
        // Every state record, from either installation, competes for the floor, so the floor
        // cannot move back through a restore.
        var antigos = new[] { estadoAntes, estadoDepois }.OfType<RegistroEstado>().ToList();

        string chaveTexto = null;
        LicencaDados lic = null;

        // The restored key is tried first, so on equal emission it is kept. A key only counts if
        // it belongs to the chosen installation and is not cancelled.
        foreach (var texto in new[] { atuais.Chave, antes.Chave }.Where(t => !string.IsNullOrWhiteSpace(t)))
        {
            var dados = DaLoja(LerChave(texto).Item1, instalacao);

            if (dados != null && (lic == null || dados.Emissao > lic.Emissao))
            {
                (chaveTexto, lic) = (texto, dados);
            }
        }

        // With no valid key, the restored text is kept. The pre-restore text is used only when it
        // belongs to the same installation.
        chaveTexto ??= atuais.Chave ?? (instalacaoAntes?.Id == instalacao.Id ? antes.Chave : null);

        string estadoTexto = null;

        if (antigos.Count > 0)
        {
            var escolhido = antigos.MaxBy(e => e.Piso);

            var bloqueios = estados.Where(e => e.Bloqueio.HasValue).Select(e => e.Bloqueio.Value).ToList();
            var emissao = Math.Max(estados.Count == 0 ? 0L : estados.Max(e => e.Emissao), lic?.Emissao ?? 0L);

            var daInstalacao = instalacaoD?.Id == instalacao.Id ? estadoDepois : null;
            // The situation from the restored record of the chosen installation is preferred.
            var situacao = daInstalacao != null ? daInstalacao.Estado : estados.FirstOrDefault()?.Estado ?? 0;

            DateOnly? bloqueio = bloqueios.Count != 0 ? bloqueios.Max() : null;
            // Registers come from the winning key or, without one, from the state with the highest
            // emission.
            var caixas = lic?.MaxCaixas ?? (estados.Count == 0 ? 0 : estados.MaxBy(e => e.Emissao).Caixas);

            var estadoMesclado = new RegistroEstado(escolhido.Piso, escolhido.Bruto, emissao,
                situacao, bloqueio, caixas);

            estadoTexto = estadoMesclado.Texto(instalacao.Id);
        }

        // An altered installation record keeps its raw text from the side it came from, rather
        // than being rewritten.
        var resultado = new Linhas(
            instalacao.Integra ? instalacao.Texto()
            : ReferenceEquals(instalacao, instalacaoD) ? atuais.Instalacao
            : antes.Instalacao,
            chaveTexto,
            estadoTexto);

        // Only rows whose text differs from the restored database are written.
        if (resultado.Instalacao != atuais.Instalacao) Gravar(ChaveInstalacao, resultado.Instalacao);
        if (resultado.Chave != atuais.Chave) Gravar(ChaveLicenca, resultado.Chave);
        if (resultado.Estado != atuais.Estado) Gravar(ChaveEstado, resultado.Estado);

        // Returns null when the merge left every row exactly as restored.
        return resultado == atuais
            ? null
            : "Código da instalação " + CodigoInstalacao.Formatar(CodigoInstalacao.De(instalacao.Id)) +
              (lic == null ? "" : " · chave " + lic.Id) +
              (instalacaoD == null ? " · o backup é anterior ao registro da licença" : "");
    }

    /// <summary>
    /// The message is percent-encoded so it can go into the link's query string.
    /// </summary>
    public static string LinkWhatsApp(string mensagem)
        => "https://wa.me/" + WhatsAppObveria + "?text=" + System.Uri.EscapeDataString(mensagem);

    private static string Loja(string loja)
        => "Olá!" + (string.IsNullOrWhiteSpace(loja) ? "" : " Sou da loja " + loja.Trim() + ".");

    /// <summary>Os códigos que identificam a instalação na mensagem de contato.</summary>
    private static string Rodape(SituacaoLicenca s) =>
        " Código da instalação: " + s.CodigoInstalacao + "." +
        (s.CodigoServidor.Length > 0 ? " Computador principal: " + s.CodigoServidor + "." : "");

    /// <summary>
    /// Contact message asking for a module, ending with the installation codes.
    /// </summary>
    public static string MensagemModulo(string loja, string nomeModulo, SituacaoLicenca s)
        => $"{Loja(loja)} Quero incluir o módulo {nomeModulo} no Obveria Commerce.{Rodape(s)}";

    /// <summary>
    /// Asks for a renewal when there is a key, otherwise for a first key.
    /// </summary>
    public static string MensagemRenovacao(string loja, SituacaoLicenca s)
        => s.Licenca != null
            ? $"{Loja(loja)} Quero renovar a licença do Obveria Commerce " +
              $"(plano {s.Plano}, " +
              (s.ValidaAte == null ? "sem vencimento" : "válida até " + s.ValidaAte.Value.ToString("dd/MM/yyyy", Br)) + ")." + Rodape(s)
            : Loja(loja) + " Quero a chave de licença do Obveria Commerce." + Rodape(s);
}
