using System.Text;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrireFen.Dominio;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Servidor;

/// <summary>
/// Transmissão quase em tempo real dos avisos por canal. Cada assinatura
/// passa pela identidade, módulo ativo e permissão exata do canal. A
/// conferência periódica da sessão e das permissões impede que um fluxo
/// aberto continue útil depois que o acesso foi bloqueado. Os limites
/// contam fluxos individuais, por sessão e no total.
/// </summary>
internal static class RotasEventos
{
    // Um aparelho pode deixar pedidos, caixa e alertas abertos ao mesmo tempo:
    // cada fluxo conta, por sessão e no total do servidor.
    internal const int MaximoFluxos = 150;
    internal const int MaximoPorSessao = 5;
    private static int _fluxos;
    internal static int Fluxos => Volatile.Read(ref _fluxos);
    private static readonly ConcurrentDictionary<string, int> PorSessao = new();
    public static void Mapear(RouteGroupBuilder api)
        => api.MapGet("/eventos", Assinar);

    /// <summary>
    /// This is checked at subscription and again on each recheck. "preco", "liberacao" and
    /// "manutencao" need only a valid user, and "tela:" channels need an administrator.
    /// </summary>
    internal static bool Permitido(Usuario u, string canal) => canal switch
    {
        // Pedidos atravessam os quatro postos de trabalho do módulo: lançamento,
        // cozinha, entrega e recebimento.
        "pedidos" or "cozinha" => Modulos.Ativo("pedidos")
            && (Permissao.Pode(u, "pedido.lancar") || Permissao.Pode(u, "cozinha.usar")
                || Permissao.Pode(u, "entrega.usar") || Permissao.Pode(u, "pedido.receber")),
        "chamado" or "mesa" => Modulos.Ativo("pedidos") && Permissao.Pode(u, "pedido.lancar"),
        "caixa" => Permissao.Pode(u, "venda.usar") || Permissao.Pode(u, "caixa.conferir"),
        "alerta" => Permissao.Pode(u, "alerta.ver"),
        "preco" or "liberacao" or "manutencao" => true,
        _ => canal.StartsWith("tela:", StringComparison.Ordinal) && u.EhAdministrador,
    };

    private static async Task Assinar(HttpContext ctx, string canais)
    {
        var u = ServidorMobile.UsuarioDaRequisicao(ctx);
        if (u is null) { await Negar(ctx, "Sessão expirada. Entre novamente.", 401); return; }
        var lista = (canais ?? "").Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
        // Duplicates are already removed here, so between 1 and 12 distinct channels are accepted.
        if (lista.Count is > 12 or 0 || lista.Any(c => !Eventos.CanalValido(c)))
        { await Negar(ctx, "Canal de eventos desconhecido.", 400); return; }
        if (lista.Any(c => !Permitido(u, c)))
        { await Negar(ctx, "Seu usuário não pode acompanhar estes avisos.", 403); return; }

        var token = ServidorMobile.Token(ctx)!;
        // Both counters are raised before the limit check so that the finally block always has a
        // matching decrement, even for a 429 refusal.
        var fluxosDaSessao = PorSessao.AddOrUpdate(token, 1, (_, n) => n + 1);
        var fluxo = Interlocked.Increment(ref _fluxos);
        try
        {
            if (fluxosDaSessao > MaximoPorSessao || fluxo > MaximoFluxos)
            { await Negar(ctx, "Muitas telas abertas ao mesmo tempo.", 429); return; }
            await Transmitir(ctx, token, lista);
        }
        finally
        {
            Interlocked.Decrement(ref _fluxos);
            // The key is removed only if its value is still 0. If another request from the same
            // session incremented it in between, the removal fails and its count is kept.
            if (PorSessao.AddOrUpdate(token, 0, (_, n) => n - 1) <= 0)
                PorSessao.TryRemove(new KeyValuePair<string, int>(token, 0));
        }
    }

    private static Task Negar(HttpContext ctx, string mensagem, int status)
        => Rotas.Erro(mensagem, status).ExecuteAsync(ctx);

    /// <summary>Intervalo do sinal de vida. Curto o bastante para que o fio
    /// não seja cortado pelo tempo ocioso de quem repassa o servidor.</summary>
    internal static TimeSpan Sinal { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Intervalo com que o laço reconfere a sessão e as permissões
    /// da conexão já aberta.</summary>
    internal static TimeSpan Revalidacao { get; set; } = TimeSpan.FromSeconds(60);

    private static async Task Transmitir(HttpContext ctx, string token, List<string> canais)
    {
        // The stream ends on client disconnect or server shutdown.
        var fim = CancellationTokenSource.CreateLinkedTokenSource(
            ctx.RequestAborted, ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        try
        {
            // Only the loop below reads. With 256 items pending, the next TryWrite fails and the
            // stream is closed.
            var fila = Channel.CreateBounded<(string canal, string dados)>(
                new BoundedChannelOptions(256) { SingleReader = true });
            var assinaturas = canais
                .Select(c => EventosHub.Assinar(c, dados =>
                {
                    // O pedido de recarregar, ou a fila cheia, encerra o fluxo
                    // para que o aparelho reconecte e recarregue.
                    if (dados == "{\"tipo\":\"recarregar\"}" || !fila.Writer.TryWrite((c, dados)))
                        fila.Writer.TryComplete();
                })).ToList();
            // Subscribing first means events raised while waiting for readiness are already
            // queued.
            try
            {
                // A resposta sai só quando a escuta está mesmo viva, para o
                // cliente reconectar logo se alguém desligar o Postgres.
                if (!await EventosHub.ProntoAsync(TimeSpan.FromSeconds(5), fim.Token))
                { await Negar(ctx, "Sem conexão com o servidor de banco de dados.", 503); return; }
                ctx.Response.ContentType = "text/event-stream; charset=utf-8";
                // Without this, events could sit in a response buffer instead of reaching the
                // device.
                ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
                await Enviar(ctx, ": ok\n\n", fim.Token);
                var conferir = DateTime.UtcNow + Revalidacao;
                while (true)
                {
                    var temEvento = false;
                    using (var espera = CancellationTokenSource.CreateLinkedTokenSource(fim.Token))
                    {
                        // The wait wakes at the shorter of heartbeat and recheck. With 15s and 60s
                        // it wakes every 15s, and the recheck runs on the first wake at or after
                        // 60s.
                        espera.CancelAfter(Sinal < Revalidacao ? Sinal : Revalidacao);
                        // False means the writer completed, after a reload request or a full
                        // queue, so the stream ends.
                        try { temEvento = await fila.Reader.WaitToReadAsync(espera.Token); if (!temEvento) return; }
                        // Só a espera individual venceu: não é desligamento.
                        catch (OperationCanceledException) when (!fim.IsCancellationRequested) { }
                    }
                    if (DateTime.UtcNow >= conferir)
                    {
                        // Assíncrono para que a consulta da sessão não bloqueie
                        // a transmissão.
                        var u = await Task.Run(() => ServidorMobile.UsuarioDaSessao(token, renovar: false));
                        if (u is null || canais.Any(c => !Permitido(u, c))) return;
                        conferir = DateTime.UtcNow + Revalidacao;
                    }
                    if (!temEvento) { await Enviar(ctx, ": sinal\n\n", fim.Token); continue; }
                    // Os eventos que já aguardavam saem juntos, até o limite do lote.
                    var sb = new StringBuilder();
                    // The length is checked before each append, so a batch can pass 16000
                    // characters by one event.
                    while (sb.Length < 16000 && fila.Reader.TryRead(out var e))
                        sb.Append("event: ").Append(e.canal).Append("\ndata: ").Append(e.dados).Append("\n\n");
                    await Enviar(ctx, sb.ToString(), fim.Token);
                }
            }
            catch (OperationCanceledException) { /* saída ou encerramento */ }
            catch (IOException) { /* o aparelho fechou a tela */ }
            finally
            {
                // This stops the hub from writing into a queue nobody reads anymore.
                foreach (var a in assinaturas) a.Dispose();
            }
        }
        finally { fim.Dispose(); }

        static async Task Enviar(HttpContext ctx, string texto, CancellationToken ct)
        {
            await ctx.Response.WriteAsync(texto, ct);
            await ctx.Response.Body.FlushAsync(ct);
        }
    }
}
