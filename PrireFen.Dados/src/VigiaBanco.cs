using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Npgsql;
using PrireFen.Dominio;
using PrireFen.Dados.Servicos;

namespace PrireFen.Dados;

public static class VigiaBanco
{
    /// Estado e texto vão juntos numa única referência: um leitor sem trava
    /// nunca enxerga o estado de uma situação com o texto de outra.
    private sealed record Situacao(EstadoBanco Estado, string Texto);
    private static readonly System.Threading.Lock Sinc = new();
    private static volatile Situacao _situacao = new(EstadoBanco.Normal, null);

    /// <summary>
    /// Estado and Texto each read the reference separately, so together they may come from two
    /// situations; deconstruct _situacao once to get a matching pair.
    /// </summary>
    public static EstadoBanco Estado => _situacao.Estado;
    public static string Texto => _situacao.Texto;

    /// Avisa a tela do estado e do texto de uma vez.
    public static event Action<EstadoBanco, string> EstadoMudou;

    internal static void Mudar(EstadoBanco estado, string texto)
    {
        var novo = new Situacao(estado, texto);
        // Record equality compares Estado and Texto by value, so repeating the current situation
        // fires no event.
        if (_situacao == novo)
            return;
        _situacao = novo;
        // A failing handler is ignored so it cannot break the watch thread or a save in progress.
        try { EstadoMudou?.Invoke(estado, texto); }
        catch { }
    }

    static NpgsqlConnection _uso;
    static volatile string _pediuManutencao;
    static int _vigiando;

    /// Toma a conexão de uso, largando a que houvesse, e volta ao estado normal
    /// com a versão dada por conferida.
    internal static void Assumir(NpgsqlConnection con)
    {
        SoltarUso();
        lock (Sinc) _uso = con;
        // The new connection counts as checked, so the next save skips the version query.
        MarcarConferida();
        Mudar(EstadoBanco.Normal, null);
    }

    /// Esquece a conferência da versão mínima e o pedido de manutenção: a
    /// primeira gravação seguinte confere de novo.
    internal static void Esquecer()
    {
        // long.MinValue forces the next ExigirGravacao to query the version again.
        Interlocked.Exchange(ref _conferidaEm, long.MinValue);
        _pediuManutencao = null;
        Mudar(EstadoBanco.Normal, null);
    }

    /// Impede a gravação enquanto o banco está em manutenção ou quando a versão
    /// mínima exigida pelo banco é maior que a deste programa. A versão é
    /// conferida no máximo uma vez por intervalo; sem versão mínima gravada,
    /// a gravação segue.
    public static void ExigirGravacao(AppDbContext db)
    {
        // One read of the reference keeps estado and texto from the same situation.
        var (estado, texto) = _situacao;
        if (estado != EstadoBanco.Normal)
            throw new RegraNegocioException(texto);

        var conferida = Interlocked.Read(in _conferidaEm);
        // The long.MinValue test must come first: TickCount64 minus long.MinValue wraps to a
        // negative number and would look like a recent check.
        if (conferida != long.MinValue
            && Environment.TickCount64 - conferida < IntervaloVersao.TotalMilliseconds)
            return;
        // Marked before the query, so other saves within the interval do not repeat it, even if
        // this query throws.
        MarcarConferida();

        var leitura = ManutencaoBanco.CompararMinima(
            db.Configuracoes.AsNoTracking()
                .Where(c => c.Chave == "schema.versao_minima_cliente")
                .Select(c => c.Valor)
                .FirstOrDefault());
        // A result that does not match means the version is acceptable or not recorded.
        if (leitura is not (_, var mensagem))
            return;

        Mudar(EstadoBanco.ProgramaAntigo, mensagem);
        throw new RegraNegocioException(mensagem);
    }

    /// Inicia a vigia com um giro de cinco segundos e a conferência de versão
    /// a cada sessenta.
    public static void Iniciar(CancellationToken ct)
    {
        Iniciar(ct, TimeSpan.FromSeconds(5), IntervaloVersao);
    }

    /// Uma única vigia por programa; uma segunda chamada devolve null.
    internal static Thread Iniciar(CancellationToken ct, TimeSpan passo,
        TimeSpan intervalo)
    {
        // Exchange returns the previous value, so only the first caller starts a thread; it is
        // reset to 0 when the loop ends, allowing a later start.
        if (Interlocked.Exchange(ref _vigiando, 1) == 1)
            return null;

        Thread thread = new(() =>
        {
            try { Vigiar(ct, passo, intervalo); }
            finally
            {
                SoltarUso();
                Interlocked.Exchange(ref _vigiando, 0);
            }
        }) { IsBackground = true, Name = "vigilância do banco" };
        thread.Start();
        return thread;
    }

    static void Vigiar(CancellationToken ct, TimeSpan passo, TimeSpan intervalo)
    {
        NpgsqlConnection tomando = null;
        var proxima = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            NpgsqlConnection con = null;
            try
            {
                // Uma conexão nova passa a escutar os avisos do banco.
                con = ConexaoViva();
                // Each new connection needs its own handler and its own LISTEN; identity is
                // compared, not state.
                if (!ReferenceEquals(con, tomando))
                {
                    con.Notification += (_, e) => AoNotificar(e.Payload);
                    ManutencaoBanco.Executar(con, "LISTEN obveria_eventos");
                    tomando = con;
                }

                // Volta no fim do passo ou no primeiro aviso que chegar.
                con.Wait(passo);
                if (ct.IsCancellationRequested)
                    break;

                // Início de manutenção avisado: entra em manutenção e solta o
                // aviso compartilhado, se esta conexão o tiver.
                if (_pediuManutencao is { } nova)
                {
                    // Cleared before acting, so a notice that arrives later is handled in the next
                    // round.
                    _pediuManutencao = null;
                    // Only Normal moves to maintenance, so a ProgramaAntigo message is not
                    // overwritten.
                    if (Estado == EstadoBanco.Normal)
                        Mudar(EstadoBanco.EmManutencao, TextoManutencao(nova));
                    // The EXISTS filter runs the unlock only when this session holds the shared
                    // lock 2.
                    ManutencaoBanco.Executar(con,
                        "SELECT pg_advisory_unlock_shared(5720899, 2) "
                        + "WHERE EXISTS (SELECT 1 FROM pg_locks WHERE locktype = 'advisory' AND pid = pg_backend_pid() "
                        + "AND classid = 5720899::oid AND objid = 2::oid)");
                    continue;
                }

                if (Estado == EstadoBanco.EmManutencao)
                    Retomar(con);

                if (DateTime.UtcNow >= proxima && Estado == EstadoBanco.Normal)
                {
                    // Set before the check, so a failed or thrown check still waits a full
                    // interval.
                    proxima = DateTime.UtcNow + intervalo;
                    using (var db = ManutencaoBanco.Contexto(con))
                    {
                        var falha = ManutencaoBanco.ProblemaDeVersao(db, con);
                        if (falha is (_, var mensagem))
                        {
                            Mudar(EstadoBanco.ProgramaAntigo, mensagem);
                            // While the program is too old, heartbeat and licence sync are
                            // skipped.
                            continue;
                        }
                    }
                    MarcarConferida();
                    ManutencaoBanco.SemFalhar(() => TerminalServico.Batimento());
                    Licencas.Sincronizar();
                }
            }
            catch (Exception)
            {
                // Conexão caída ou banco fora: solta e tenta de novo depois do passo.
                SoltarSe(con);
                tomando = null;
                // Waits one step or until cancellation, so a dead database does not cause a tight
                // retry loop.
                ct.WaitHandle.WaitOne(passo);
            }
        }
    }

    /// A conexão de uso, reaberta quando a anterior não está mais aberta. Se a
    /// conexão nova não consegue retomar, o banco é tido como em manutenção.
    private static NpgsqlConnection ConexaoViva()
    {
        lock (Sinc)
        {
            if (_uso is { FullState: System.Data.ConnectionState.Open } vivida)
                return vivida;
        }
        SoltarUso();
        var con = ManutencaoBanco.Abrir();
        try
        {
            // Only Normal turns into maintenance; ProgramaAntigo or an existing maintenance state
            // is kept.
            if (!Retomar(con) && Estado == EstadoBanco.Normal)
                Mudar(EstadoBanco.EmManutencao, TextoManutencao(""));
        }
        catch
        {
            // Closed here so a connection that failed to resume is not left open; the outer loop
            // handles the rethrow.
            ManutencaoBanco.Fechar(con);
            throw;
        }
        lock (Sinc) _uso = con;
        return con;
    }

    /// Tenta voltar ao estado normal: em manutenção só prossegue se o cadeado
    /// da manutenção estiver livre, e sempre exige o aviso compartilhado.
    /// Depois confere a versão do banco. Devolve false quando um dos cadeados
    /// não foi obtido.
    private static bool Retomar(NpgsqlConnection con)
    {
        var pode = Estado == EstadoBanco.EmManutencao;
        if (pode && !ManutencaoBanco.Tentar(con, "pg_try_advisory_lock_shared", 1))
            return false;
        try
        {
            // On success, lock 2 stays held by this session; in the code shown it is only released
            // after a maintenance notice in Vigiar.
            if (!ManutencaoBanco.Tentar(con, "pg_try_advisory_lock_shared", 2))
                return false;
            using var db = ManutencaoBanco.Contexto(con);
            var falha = ManutencaoBanco.ProblemaDeVersao(db, con);
            if (falha is (_, var mensagem))
            {
                Mudar(EstadoBanco.ProgramaAntigo, mensagem);
                // True because both locks were obtained, so ConexaoViva does not switch to
                // maintenance.
                return true;
            }
            MarcarConferida();
            Mudar(EstadoBanco.Normal, null);
            return true;
        }
        finally
        {
            // Lock 1 is held only during the check, and is released even when the check throws.
            if (pode)
                ManutencaoBanco.Executar(con,
                    "SELECT pg_advisory_unlock_shared(5720899, 1)");
        }
    }

    static void AoNotificar(string carga)
    {
        if (Eventos.Ler(carga) is not ("manutencao", var payload))
            return;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.GetProperty("estado").GetString() == "inicio")
            {
                // A missing or null "por" becomes empty, and TextoManutencao then leaves out the
                // computer name.
                _pediuManutencao = doc.RootElement.TryGetProperty("por", out var quem)
                    ? quem.GetString() ?? "" : "";
            }
        }
        catch { }
    }

    static string TextoManutencao(string quem) =>
        "O banco de dados da loja está sendo atualizado"
        + (quem.Length > 0 ? " no computador " + quem : "")
        + ". Aguarde alguns minutos: o programa volta sozinho. Nada é gravado enquanto isso.";

    static readonly TimeSpan IntervaloVersao = TimeSpan.FromSeconds(60);

    /// Momento da última conferência em TickCount64, que não pula com o relógio
    /// do sistema; long.MinValue quando ainda não houve conferência.
    static long _conferidaEm = long.MinValue;

    private static void MarcarConferida()
    {
        Interlocked.Exchange(ref _conferidaEm, Environment.TickCount64);
    }

    /// Solta e fecha a conexão de uso, se houver.
    public static void SoltarUso()
    {
        NpgsqlConnection con;
        // The reference is taken and cleared under the lock, so two callers never close the same
        // connection. The close happens outside the lock.
        lock (Sinc) { con = _uso; _uso = null; }
        if (con != null) ManutencaoBanco.Fechar(con);
    }

    /// Solta e fecha a conexão dada só se ela ainda for a conexão de uso.
    private static void SoltarSe(NpgsqlConnection con)
    {
        lock (Sinc)
        {
            if (con == null || !ReferenceEquals(_uso, con))
                return;
            _uso = null;
        }
        ManutencaoBanco.Fechar(con);
    }
}
