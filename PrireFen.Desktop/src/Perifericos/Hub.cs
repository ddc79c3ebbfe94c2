using System.Collections.Concurrent;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Perifericos;

/// <summary>
/// Porta de entrada dos periféricos para o sistema inteiro. Resolve os problemas que o
/// driver cru não resolve:
/// <list type="bullet">
///   <item>qual computador acionar — cada aparelho pelo computador do caixa onde fica;</item>
///   <item>descobrir os dispositivos sem o chamador listar;</item>
///   <item>não travar a tela (tudo assíncrono, sem timeout infinito);</item>
///   <item>não atropelar um comando em curso (trava por porta/aparelho);</item>
///   <item>e nunca derrubar o fecho de venda por causa da gaveta.</item>
/// </list>
/// </summary>
public static class Hub
{
    private static readonly DispositivoServico Servico = new();

    /// <summary>Cache dos dispositivos deste terminal — toda venda passa por aqui (ao pagar,
    /// no peso), então descobrir "o que é meu" bate no banco uma vez a cada 30 segundos.</summary>
    private static readonly object Trava = new();
    private static List<Dispositivo>? _cache;
    private static DateTime _cacheEm = DateTime.MinValue;
    private static readonly TimeSpan Validade = TimeSpan.FromSeconds(30);
    /// <summary>
    /// 1 while a background reload is running, 0 otherwise.
    /// </summary>
    private static int _atualizando;

    /// <summary>Um recurso de hardware: nunca dois comandos ao mesmo tempo na mesma porta/aparelho.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Recursos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Terminal deste aparelho.</summary>
    public static string Terminal => Banco.Terminal;

    /// <summary>Descarta a cache dos dispositivos deste terminal.</summary>
    public static void InvalidarCache()
    {
        // Clearing the list (not just the timestamp) makes the next DesteTerminal reload
        // synchronously, so a change to the registry is seen right away.
        lock (Trava) { _cache = null; _cacheEm = DateTime.MinValue; }
    }

    /// <summary>
    /// Lê o peso da balança deste computador, sem travar a tela. Devolve <c>null</c> quando
    /// não há balança acessível (ou não foi possível ler).
    /// </summary>
    public static async Task<decimal?> LerPesoAsync()
    {
        try
        {
            // A leitura contínua dispara sozinha e não interessa ao histórico dezenas de
            // pesagens por minuto.
            var (dispositivos, semTerminal) = await Task.Run(() => DoCaixa(TipoDispositivo.Balanca));

            // Only the first scale on a serial or network connection is read.
            var local = dispositivos.FirstOrDefault(d =>
                d.Conexao is ConexaoDispositivo.Serial or ConexaoDispositivo.Tcp);

            if (local is null)
            {
                await AvisarSemTerminalAsync(semTerminal, "Leitura");
                return null;
            }

            var resultado = await LerPesoAsync(local, Sessao.Usuario?.Id, registrarSucesso: false);
            // A failed reading and a missing scale both give null to the caller.
            return resultado.Sucesso ? resultado.PesoKg : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Abre todas as gavetas de caixa deste computador (normalmente uma). <c>false</c> se não
    /// houver gaveta acessível — quem chama não deve tratar isso como erro.
    /// </summary>
    public static async Task<bool> AbrirGavetaAsync()
    {
        try
        {
            var (gavetas, semTerminal) = await Task.Run(() => DoCaixa(TipoDispositivo.Gaveta));
            // Only devices explicitly bound to this terminal are opened. Devices with no terminal
            // are never triggered, only reported.
            if (gavetas.Count == 0) await AvisarSemTerminalAsync(semTerminal);

            var abriu = false;
            foreach (var gaveta in gavetas)
            {
                var r = await AcionarAsync(gaveta, "Abrir gaveta", Sessao.Usuario?.Id,
                    auditar: false, origem: "Desktop", tipoEvento: "Acionado");
                // Unlike AcionarPorTipoAsync, one drawer opening is enough to return true.
                abriu |= r.Sucesso;
            }
            return abriu;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Aciona um dispositivo do cadastro. Nunca lança — falhas viram registro no histórico
    /// (quem mandou precisa ver se o comando saiu, mas um aparelho ocupado/desconectado não
    /// é bug do sistema).
    /// </summary>
    public static async Task<bool> AcionarAsync(int dispositivoId, string? motivo, int? usuarioId)
        => (await AcionarDetalhadoAsync(dispositivoId, motivo, usuarioId)).Sucesso;

    /// <summary>
    /// Aciona todos os dispositivos de um tipo que valem para este computador (ex.: "abrir a
    /// gaveta do caixa" quando uma venda é paga em dinheiro). <c>false</c> também quando não
    /// há nenhum — chamado fora do caixa, nada a abrir.
    /// </summary>
    public static async Task<bool> AcionarPorTipoAsync(TipoDispositivo tipo, string motivo,
        int? usuarioId, string origem = "Desktop")
    {
        try
        {
            // "Não atrapalhar a venda" (spec §19) vale aqui também: se o sistema inteiro está
            // desligado por banco ou licença, fecho de venda NÃO chega nem ao banco por causa
            // de hardware — nem acha os aparelhos.
            if (!await Task.Run(PodeAcionar)) return false;

            var desteTerminal = await Task.Run(DesteTerminal);
            var alvos = desteTerminal
                .Where(d => d.Tipo == tipo && d.Conexao != ConexaoDispositivo.Nenhuma)
                .ToList();
            if (alvos.Count == 0) return false;

            var tudo = true;
            foreach (var d in alvos)
            {
                var r = await AcionarAsync(d, motivo, usuarioId, auditar: true, origem: origem);
                // Every target is still attempted. The result is true only if all succeed.
                tudo &= r.Sucesso;
            }
            return tudo;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Abre TODAS as saídas controladas ligadas ao caixa, no instante em que a venda é PAGA
    /// (spec §7.2) — só registrada como pendente não libera a saída. Nunca lança: devolve um
    /// comprovante para o operador ver ("Saída liberada" ou "NÃO abriu, motivo") e o que
    /// falhou vira ocorrência em Histórico de chamadas, com a venda junto (auditável).
    /// Devolve <c>null</c> quando não há saída controlada para este terminal.
    /// </summary>
    public static async Task<string?> LiberarSaidaAoPagarAsync(int vendaId, int? usuarioId)
    {
        try
        {
            if (!await Task.Run(PodeAcionar)) return null;

            var (alvos, tipoCaixa) = await Task.Run(() => Servico.AlvosAoPagar(DesteTerminal(), vendaId));
            if (alvos.Count == 0) return null;

            // Example: "Saída liberada — venda nº 42 (X)" when AlvosAoPagar returns a caixa type
            // X. Without a type, the parenthesis is omitted.
            var motivo = $"Saída liberada — venda nº {vendaId}"
                         + (tipoCaixa is null ? "" : $" ({tipoCaixa})");

            var abertos = new List<string>();
            var falhas = new List<string>();
            foreach (var d in alvos)
            {
                var r = await AcionarAsync(d, motivo, usuarioId, auditar: true, origem: "PDV");
                if (r.Sucesso) abertos.Add(d.Nome);
                else falhas.Add($"{d.Nome}: {r.Mensagem}");
            }

            // All opened gives "Saída liberada: A, B". A partial result gives "Saída liberada: A ·
            // NÃO abriu — B: msg. Abra a saída manualmente."
            if (falhas.Count == 0)
                return "Saída liberada: " + string.Join(", ", abertos);

            var partes = new List<string>();
            if (abertos.Count > 0) partes.Add("Saída liberada: " + string.Join(", ", abertos));
            partes.Add("NÃO abriu — " + string.Join(" · ", falhas) + ". Abra a saída manualmente.");
            return string.Join(" · ", partes);
        }
        catch (Exception ex)
        {
            // Acionador que falha com exceção não liberou saída alguma: diz isso ao operador
            // em vez de sumir calado (spec §7.2).
            return "Saída não liberada: " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// A liberação de saída NÃO PODE travar o PDV. Dispara sem esperar: quem chama continua
    /// no instante em que a venda vira paga; o resultado sai pela auditoria.
    /// <paramref name="aoConcluir"/> recebe o comprovante quando termina — chamado na thread
    /// de UI quando houver uma (é onde ele mostra um aviso).
    /// </summary>
    public static void LiberarSaidaAoPagarSemEsperar(int vendaId, int? usuarioId,
        Action<string>? aoConcluir = null)
    {
        // Captured before Task.Run, because inside the pool thread Current is null and the
        // callback could no longer be posted to the UI.
        var contexto = System.Threading.SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            var msg = await LiberarSaidaAoPagarAsync(vendaId, usuarioId);
            // A null message means the module is off or this terminal has no controlled exit, so
            // nothing is shown.
            if (msg is null || aoConcluir is null) return;
            // Exceptions from the callback are swallowed so they do not escape the fire-and-forget
            // task.
            if (contexto is null) { try { aoConcluir(msg); } catch { } }
            else contexto.Post(_ => { try { aoConcluir(msg); } catch { } }, null);
        });
    }

    /// <summary>Este computador tem algum acionável desse tipo cadastrado?</summary>
    public static bool Possui(TipoDispositivo tipo)
    {
        try
        {
            // Gaveta (e o que tiver ligado a ela) existe por causa do caixa: fora dele este
            // computador NÃO tem gaveta — não acha o aparelho nem por aproximação.
            if (TiposDispositivo.ExigeTerminal(tipo)) return DoCaixa(tipo).dispositivos.Count > 0;

            return DesteTerminal().Any(d => d.Tipo == tipo && d.Conexao != ConexaoDispositivo.Nenhuma);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tudo que este computador pode acionar (o botão "Abrir gaveta" da Venda). Seguro de
    /// chamar na tela — não lança.
    /// </summary>
    public static IReadOnlyList<Dispositivo> ListarAcionaveis()
    {
        try
        {
            return DesteTerminal()
                .Where(d => TiposDispositivo.Acionavel(d.Tipo) && d.Conexao != ConexaoDispositivo.Nenhuma)
                .OrderBy(d => d.Nome)
                .ToList();
        }
        catch
        {
            // Screen callers get an empty list on any error, never an exception.
            return Array.Empty<Dispositivo>();
        }
    }

    /// <summary>
    /// Aciona e devolve o motivo da falha — para a tela de gestão mostrar a resposta do
    /// aparelho ao operador em vez de só "falhou".
    /// </summary>
    public static async Task<ResultadoDispositivo> AcionarDetalhadoAsync(int dispositivoId,
        string? motivo, int? usuarioId, string origem = "Desktop")
    {
        try
        {
            // The module check comes before the database lookup, so with the module off this never
            // touches the database.
            if (!await Task.Run(PodeAcionar))
                return ResultadoDispositivo.Falha(MensagemModulo());

            var d = await Task.Run(() => Servico.Obter(dispositivoId));
            if (d is null) return ResultadoDispositivo.Falha("Dispositivo não encontrado.");
            if (!d.Ativo)
            {
                // An inactive device still gets a history entry, but no command is sent.
                await RegistrarAsync(d, "Acionado", "Dispositivo inativo — comando não enviado.", false, usuarioId);
                return ResultadoDispositivo.Falha($"\"{d.Nome}\" está inativo.");
            }

            return await AcionarAsync(d, motivo, usuarioId, auditar: true, origem: origem);
        }
        catch (Exception ex)
        {
            return ResultadoDispositivo.Falha("Erro inesperado: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Registro auditado: devolve o resultado e anota a ocorrência na auditoria global com
    /// quem pediu (spec §23.2) — usado pelos fluxos oficiais (venda/PDV), que não passam pelo
    /// serviço CRUD e portanto precisam auditar por conta própria.
    /// </summary>
    public static async Task<ResultadoDispositivo> AcionarAsync(Dispositivo d, string? motivo,
        int? usuarioId, bool auditar, string origem = "Desktop", string tipoEvento = "Acionado")
    {
        var ctx = new ContextoEnvio(motivo, NomeUsuario(usuarioId, origem), d.Nome);
        var resultado = await ExecutarProtegidoAsync(d, p => Drivers.EnviarAsync(d, p, ctx));

        // Example: "Motivo: Teste · <driver message>". A blank motivo leaves only the driver
        // message.
        var detalhe = (string.IsNullOrWhiteSpace(motivo) ? "" : $"Motivo: {motivo} · ") + resultado.Mensagem;
        await RegistrarAsync(d, tipoEvento, detalhe, resultado.Sucesso, usuarioId);

        if (auditar)
        {
            // A test is always audited as "Teste de dispositivo", whether it succeeds or fails.
            var acao = tipoEvento == "Teste" ? "Teste de dispositivo"
                : resultado.Sucesso ? "Dispositivo acionado" : "Falha ao acionar dispositivo";
            await Task.Run(() =>
                Auditoria.Registrar(usuarioId, acao, $"#{d.Id} {d.Nome} ({TiposDispositivo.Nome(d.Tipo)}) — {detalhe}", origem));
        }

        return resultado;
    }

    /// <summary>Leitura pontual da balança.</summary>
    public static async Task<ResultadoDispositivo> LerPesoAsync(Dispositivo d, int? usuarioId,
        bool registrarSucesso, string tipoEvento = "Leitura")
    {
        if (d.Tipo != TipoDispositivo.Balanca)
            return ResultadoDispositivo.Falha("Este dispositivo não é uma balança.");

        var resultado = await ExecutarProtegidoAsync(d, p => Drivers.LerPesoAsync(d, p));

        // && binds tighter than ||. So a failed read is logged only when Situacao is null or
        // Indisponivel, while other failed readings are not logged unless registrarSucesso is
        // true.
        if (registrarSucesso
            || !resultado.Sucesso && resultado.Situacao is null or SituacaoPeso.Indisponivel)
        {
            await RegistrarAsync(d, tipoEvento,
                resultado.Resposta is null
                    ? resultado.Mensagem
                    : $"{resultado.Mensagem} · bruto: {resultado.Resposta}",
                resultado.Sucesso, usuarioId);
        }
        return resultado;
    }

    /// <summary>
    /// Teste do "Testar": para a balança mede um peso de verdade; para os demais envia o
    /// comando (abrir gaveta, ligar impressora...). Registra em Histórico de chamadas.
    /// </summary>
    public static async Task<ResultadoDispositivo> TestarAsync(Dispositivo d, int? usuarioId)
    {
        try
        {
            if (d.Tipo == TipoDispositivo.Balanca)
                return await LerPesoAsync(d, usuarioId, registrarSucesso: true, tipoEvento: "Teste");

            // Manual devices only send events, so the test reports success without contacting
            // anything. An unsaved device (Id 0) shows the literal "{id}". The cast to object lets
            // the conditional mix int and string.
            if (d.Conexao == ConexaoDispositivo.Nenhuma)
                return new ResultadoDispositivo(true,
                    "Este dispositivo não recebe comandos: ele só envia eventos ao "
                    + $"sistema. Gere o token e faça o equipamento enviar POST /api/dispositivos/"
                    + $"{(d.Id > 0 ? (object)d.Id : "{id}")}/evento (veja a aba Ajuda).",
                    null, null, null);

            // Equipamento que ESPERA retorno: o teste envia o comando sem pulso e registra
            // a resposta do aparelho.
            if (d.Tipo is TipoDispositivo.Cam or TipoDispositivo.Tef)
            {
                var r = await ExecutarProtegidoAsync(d,
                    p => Drivers.EnviarAsync(d, p, new ContextoEnvio("Teste", NomeUsuario(usuarioId, null), d.Nome), pulsar: false));
                await RegistrarAsync(d, "Teste", r.Mensagem, r.Sucesso, usuarioId);
                return r;
            }

            return await AcionarAsync(d, "Teste", usuarioId, auditar: true, tipoEvento: "Teste");
        }
        catch (Exception ex)
        {
            return ResultadoDispositivo.Falha("Erro inesperado: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Executa as automações de um sensor aceito.</summary>
    public static async Task<List<(Dispositivo alvo, ResultadoDispositivo resultado)>> ExecutarRegrasAsync(
        EventoSensorAceito ev)
    {
        var lista = new List<(Dispositivo, ResultadoDispositivo)>();
        // Checks ModuloLigado (Modulos.Ativo), not PodeAcionar (Modulos.Ligado).
        if (!await Task.Run(ModuloLigado)) return lista;

        foreach (var alvo in ev.Alvos)
        {
            // O detalhe traz também o que veio na mensagem (contexto) — a automação explica
            // o que a disparou.
            var motivo = $"Automação: {ev.Sensor.Nome} — {ev.Tipo}"
                         + (ev.Valor is null ? "" : $" ({ev.Valor})")
                         + (ev.Contexto is null ? "" : $" · {ev.Contexto}");

            ResultadoDispositivo resultado;
            // A per-target catch makes sure one failing target does not stop the remaining
            // automations.
            try
            {
                resultado = await AcionarAsync(alvo, motivo, null, auditar: true, origem: "Automação");
            }
            catch (Exception ex)
            {
                resultado = ResultadoDispositivo.Falha(ex.GetBaseException().Message);
            }
            lista.Add((alvo, resultado));
        }
        return lista;
    }

    public static string[] PortasSeriais() => Drivers.Portas();

    /// <summary>O módulo "Dispositivos" está ativo? Em qualquer erro, não.</summary>
    public static bool ModuloLigado()
    {
        try { return Modulos.Ativo("dispositivos"); }
        catch { return false; }
    }

    /// <summary>Pode ACIONAR/REGISTRAR agora? Com o módulo desligado: no-op SILENCIOSO —
    /// nem banco.</summary>
    public static bool PodeAcionar()
    {
        try { return Modulos.Ligado("dispositivos"); }
        catch { return false; }
    }

    /// <summary>A mesma mensagem para os dois sentidos. Sem banco, conserva o texto de
    /// módulo desligado.</summary>
    public static string MensagemModulo()
    {
        // Any failure while checking the module falls back to the fixed "module off" text.
        try { return Modulos.PodeEncerrar("dispositivos") ? Modulos.MensagemIndisponivel("dispositivos") : ModuloDesligado; }
        catch { return ModuloDesligado; }
    }

    public const string ModuloDesligado =
        "O módulo \"Dispositivos\" está desligado. Peça ao administrador para ligá-lo em Módulos, no computador.";

    // ===================== helpers =====================

    /// <summary>
    /// Dispositivos do tipo ligados explicitamente a este computador, e os que estão sem
    /// computador definido (para o aviso).
    /// </summary>
    private static (List<Dispositivo> dispositivos, List<Dispositivo> semTerminal) DoCaixa(TipoDispositivo tipo)
    {
        var nessaLoja = DesteTerminal().Where(d => d.Tipo == tipo && d.Conexao != ConexaoDispositivo.Nenhuma).ToList();
        // From this terminal's list: the first list holds devices explicitly bound to this
        // terminal, the second those with a blank terminal, for the warning.
        return (nessaLoja.Where(d => DispositivoServico.DoTerminalExplicito(d, Terminal)).ToList(),
                nessaLoja.Where(d => string.IsNullOrWhiteSpace(d.Terminal)).ToList());
    }

    /// <summary>"Informe no cadastro o computador do caixa" — no máx. 1x a cada 10 minutos
    /// por dispositivo, no histórico (não virar ruído).</summary>
    private static async Task AvisarSemTerminalAsync(List<Dispositivo> semTerminal, string tipoEvento = "Acionado")
    {
        foreach (var d in semTerminal)
        {
            var agora = DateTime.UtcNow;
            // Warns at most once per device id every 10 minutes. The timestamp is in UTC so local
            // clock changes do not affect the interval.
            var mostrar = !AvisosSemTerminal.TryGetValue(d.Id, out var ultimo) || agora - ultimo >= TimeSpan.FromMinutes(10);
            if (!mostrar) continue;
            AvisosSemTerminal[d.Id] = agora;

            await RegistrarAsync(d, tipoEvento,
                $"Não usado pelo caixa {Terminal}: {TiposDispositivo.Nome(d.Tipo).ToLowerInvariant()} sem computador definido. "
                + "Informe no cadastro o computador do caixa onde ela fica.",
                false, Sessao.Usuario?.Id);
        }
    }

    private static readonly ConcurrentDictionary<int, DateTime> AvisosSemTerminal = new();

    /// <summary>Serializa o acesso ao recurso físico (um comando por porta/aparelho por vez)
    /// e protege contra erro inesperado + guarda contra equipamento ligado a outro computador.</summary>
    private static async Task<ResultadoDispositivo> ExecutarProtegidoAsync(
        Dispositivo d, Func<ParametrosDispositivo, Task<ResultadoDispositivo>> acao)
    {
        try
        {
            // Checked before taking the port lock, so a device bound to another computer never
            // holds up this terminal's queue.
            if (TiposDispositivo.ConexaoLocal(d.Conexao) && !DispositivoServico.AtendeTerminal(d, Terminal))
                return ResultadoDispositivo.Falha(
                    $"Este dispositivo está ligado ao computador {d.Terminal}; o comando precisa sair de lá.");

            var p = ParametrosDispositivo.Ler(d.Parametros);

            // Devices with the same connection type and trimmed address share one semaphore,
            // matched case-insensitively. For example, "Serial:COM3" and "serial:com3 " map to the
            // same lock.
            var chave = $"{d.Conexao}:{(d.Endereco ?? "").Trim()}";
            var sem = Recursos.GetOrAdd(chave, _ => new SemaphoreSlim(1, 1));

            // After 20 s without the lock the command fails. Release is not called on this path,
            // because nothing was acquired.
            if (!await sem.WaitAsync(TimeSpan.FromSeconds(20)))
                return ResultadoDispositivo.Falha("O dispositivo está ocupado com outra operação. Tente de novo em instantes.");

            // Release runs in finally, so a driver that throws still frees the port.
            try { return await acao(p); }
            finally { sem.Release(); }
        }
        catch (FalhaDispositivoException fde)
        {
            return ResultadoDispositivo.Falha(fde.Message);
        }
        catch (RegraNegocioException rn)
        {
            return ResultadoDispositivo.Falha(rn.Message);
        }
        catch (Exception ex)
        {
            // Device and business-rule errors pass their message through unchanged. Anything else
            // gets the "Erro inesperado" prefix.
            return ResultadoDispositivo.Falha("Erro inesperado: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Registra em background e tolera dispositivo não persistido (primeiro teste
    /// antes de salvar) — não existe o que registrar sem um id real.</summary>
    private static Task RegistrarAsync(Dispositivo d, string tipo, string detalhes, bool sucesso, int? usuarioId)
    {
        // Id 0 or below is a device not yet saved. There is no row to attach the event to, so
        // nothing is logged.
        if (d.Id <= 0) return Task.CompletedTask;
        return Task.Run(() =>
        {
            DispositivoServico.TentarRegistrarEvento(d.Id, tipo, detalhes, sucesso, usuarioId);
        });
    }

    private static string? NomeUsuario(int? usuarioId, string? origem)
    {
        // A call without a user is named "Automação" only when it comes from an automation.
        // Otherwise the name is null.
        if (usuarioId == null) return origem == "Automação" ? "Automação" : null;
        var u = Sessao.Usuario;
        // The session user's name is used only when the ids match. Any other id shows as "Usuário
        // #id".
        return u != null && u.Id == usuarioId ? u.Nome : $"Usuário #{usuarioId}";
    }

    /// <summary>
    /// Dispositivos deste terminal, pela cache. A cache vale 30s; vencida, atualiza em
    /// segundo plano (uma gaveta nova no cadastro precisa aparecer sem reiniciar).
    /// </summary>
    private static List<Dispositivo> DesteTerminal()
    {
        List<Dispositivo>? atual;
        bool vencido;
        lock (Trava)
        {
            atual = _cache;
            vencido = DateTime.UtcNow - _cacheEm > Validade;
        }
        // Only the first load, or the first load after InvalidarCache, runs synchronously on the
        // calling thread. If that load fails, the caller gets an empty list.
        if (atual is null) return Recarregar() ?? new List<Dispositivo>();

        // The exchange lets only one caller start a background reload while the cache is stale.
        // Every other caller keeps getting the old list without waiting.
        if (vencido && Interlocked.Exchange(ref _atualizando, 1) == 0)
            _ = Task.Run(() => { try { Recarregar(); } finally { Interlocked.Exchange(ref _atualizando, 0); } });
        return atual;
    }

    /// <summary>Recarrega do banco. Em falha (rede caiu no caixa) NUNCA deixa a cache
    /// vazia — os últimos dispositivos conhecidos continuam valendo até a rede voltar.</summary>
    private static List<Dispositivo>? Recarregar()
    {
        try
        {
            var novo = Servico.DoTerminal(Terminal);
            lock (Trava) { _cache = novo; _cacheEm = DateTime.UtcNow; }
            return novo;
        }
        catch
        {
            lock (Trava)
            {
                // Leaves an empty list rather than null after a failed first load. Later calls
                // then return the empty list and retry in the background, instead of each one
                // hitting the database synchronously.
                _cache ??= new List<Dispositivo>();
                // Backdates the timestamp so the cache expires 5 s from now instead of 30 s. For
                // example, 30 s validity minus 5 s gives an entry that is already 25 s old, so the
                // next call after 5 s starts another background reload.
                _cacheEm = DateTime.UtcNow - Validade + TimeSpan.FromSeconds(5); // tenta de novo em 5s
            }
            return null;
        }
    }
}
