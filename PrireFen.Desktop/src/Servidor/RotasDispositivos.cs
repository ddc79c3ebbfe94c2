/*
 * Serves the HTTP endpoints through which field devices report events and phones query or trigger
 * devices. A device event passes, in order, a per-origin lockout for bad tokens, a per-origin rate
 * limit, a module-enabled check and a size check. Its JSON body is then reduced to tipo and valor
 * and handed to DispositivoServico together with the X-Token header. An accepted event runs Hub's
 * rules, and the reply lists each rule's outcome. Fluxo and Falhas are static, so every request of
 * every device shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Perifericos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Servidor;

/// <summary>
/// Rotas de dispositivos: eventos enviados pelos proprios equipamentos via
/// /dispositivos/{id}/evento (autenticados pelo token do dispositivo) e
/// acionamento manual por administrador via /dispositivos/{id}/acionar.
/// </summary>
internal static class RotasDispositivos
{
    /// <summary>
    /// This limit is checked twice: against the declared Content-Length and against the bytes
    /// actually read, because a client may omit or misstate the header.
    /// </summary>
    private const int CorpoMaximo = 2048;
    private const int EventosPorJanela = 30;

    // Limite de eventos por origem numa janela fixa.
    private static readonly TimeSpan Janela = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds how many origins Fluxo can track at once, so a flood of distinct origins cannot grow
    /// it without limit.
    /// </summary>
    private const int CapacidadeFluxo = 5_000;
    private static readonly ConcurrentDictionary<string, Contagem> Fluxo = new();
    /// <summary>
    /// Only the pruning sweep takes this lock; ordinary counter updates go through AddOrUpdate
    /// without it.
    /// </summary>
    private static readonly object PodaFluxo = new();

    private static readonly LimiteTentativas Falhas = new(4, 5000);

    /// <summary>
    /// An immutable record, so the update delegate builds a new value with `with`; AddOrUpdate may
    /// retry that delegate under contention, and retries then change nothing.
    /// </summary>
    private record Contagem(DateTime Inicio, int Quantidade);

    public static void Mapear(RouteGroupBuilder api)
    {
        var grupo = api.MapGroup("/dispositivos");

        // Evento de sensor/leitor enviado pelo proprio equipamento
        // (autenticado pelo token do dispositivo, nao pela sessao).
        grupo.MapPost("/{id:int}/evento", async (int id, HttpContext ctx) =>
        {
            // The printable address goes to the service, while the ChaveOrigem key indexes both
            // the lockout and the rate limit.
            string ip = Ip(ctx);
            string origem = ServidorMobile.ChaveOrigem(ctx.Connection.RemoteIpAddress);
            // Checked before the rate limit, so a locked-out origin does not add to its event
            // count; 90 s left shows as "2 minuto(s)" because minutes are rounded up.
            if (Falhas.Bloqueio(origem) is TimeSpan restante)
                return Rotas.Erro(
                    $"Muitas tentativas com token inválido. Aguarde {Math.Ceiling(restante.TotalMinutes)} minuto(s).", 429);
            if (!DentroDoLimite(origem))
                return Rotas.Erro("Eventos demais em pouco tempo. Reduza a frequência de envio.", 429);
            if (!Hub.ModuloLigado())
                return Rotas.Erro(Hub.MensagemModulo(), 403);
            // When the header is absent, ContentLength is null, the comparison is false, and
            // LerCorpoAsync enforces the limit instead.
            if (ctx.Request.ContentLength > CorpoMaximo)
                return Rotas.Erro("Corpo grande demais (máx. 2 KB).", 413);

            string? tipo = null, valor = null;
            try
            {
                var bruto = await LerCorpoAsync(ctx.Request);
                if (bruto is null)
                    return Rotas.Erro("Corpo grande demais (máx. 2 KB).", 413);
                // An empty or blank body is accepted, and tipo and valor reach the service as
                // null.
                if (!string.IsNullOrWhiteSpace(bruto))
                {
                    using var doc = JsonDocument.Parse(bruto);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return Rotas.Erro("Envie um objeto JSON: {\"tipo\":\"...\",\"valor\":\"...\"}.", 400);
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        // Names match case-insensitively, so "Tipo" and "TIPO" both count; if a
                        // key repeats, the last occurrence wins.
                        if (prop.NameEquals("tipo") || prop.Name.Equals("tipo", StringComparison.OrdinalIgnoreCase))
                            tipo = Texto(prop.Value);
                        else if (prop.Name.Equals("valor", StringComparison.OrdinalIgnoreCase))
                            valor = Texto(prop.Value);
                    }
                }
            }
            catch (JsonException)
            {
                return Rotas.Erro("JSON inválido. Exemplo: {\"tipo\":\"laco\",\"valor\":\"ocupado\"}.", 400);
            }
            catch (BadHttpRequestException)
            {
                // Raised while the body is being read, for example if the client aborts
                // mid-request.
                return Rotas.Erro("Requisição inválida.", 400);
            }

            try
            {
                var token = ctx.Request.Headers["X-Token"].ToString();
                // The service call is synchronous, so it runs on the thread pool to keep the
                // request thread free.
                var ev = await Task.Run(() =>
                    new DispositivoServico().ReceberEvento(id, token, tipo, valor, ip));
                // A null result covers both a wrong token and an inactive device, and either one
                // counts as a failure for this origin.
                if (ev is null)
                {
                    Falhas.RegistrarFalha(origem);
                    return Rotas.Erro("Token inválido ou dispositivo inativo.", 401);
                }
                Falhas.Limpar(origem);
                // Each result pairs the triggered device (Item1) with the outcome of its actuation
                // (Item2).
                var resultados = await Hub.ExecutarRegrasAsync(ev);
                return Results.Ok(new
                {
                    ok = true,
                    aviso = ev.Aviso,
                    acionados = resultados.Select(r => new
                    {
                        id = r.Item1.Id,
                        nome = r.Item1.Nome,
                        sucesso = r.Item2.Sucesso,
                        mensagem = r.Item2.Mensagem
                    })
                });
            }
            catch (RegraNegocioException ex) { return Rotas.Erro(ex.Message, 400); }
            catch (Exception) { return Rotas.Erro("Erro interno no servidor.", 500); }
        });

        grupo.MapGet("/permissoes", (HttpContext ctx) => Rotas.Autenticado(ctx, u =>
        {
            // O celular so deve oferecer o acionamento manual quando o
            // modulo esta ligado E o usuario e administrador.
            bool ligado = Hub.ModuloLigado();
            // Three possible answers: module off gives Hub's message; module on with an
            // administrator gives a null message; module on with anyone else explains the
            // restriction.
            return Results.Ok(new
            {
                moduloLigado = ligado,
                podeAcionar = ligado && u.EhAdministrador,
                mensagem = !ligado ? Hub.MensagemModulo()
                    : (u.EhAdministrador ? null
                        : "Somente administradores podem acionar dispositivos pelo celular.")
            });
        }));

        // Lista apenas dispositivos acionaveis manualmente (exige sessao de gestao).
        grupo.MapGet("/acionaveis", (HttpContext ctx) => Rotas.AutenticadoGestao(ctx, _ =>
        {
            if (!Hub.ModuloLigado())
                return Rotas.Erro(Hub.MensagemModulo(), 403);
            // Keeps only actionable types that have some connection; Local is set when the
            // connection is local and the device does not serve this hub's terminal.
            var lista = new DispositivoServico().Listar(true)
                .Where(d => TiposDispositivo.Acionavel(d.Tipo)
                         && d.Conexao != ConexaoDispositivo.Nenhuma)
                .Select(d => new
                {
                    Id = d.Id,
                    Nome = d.Nome,
                    Tipo = TiposDispositivo.Nome(d.Tipo),
                    Terminal = d.Terminal,
                    Local = TiposDispositivo.ConexaoLocal(d.Conexao)
                              && !DispositivoServico.AtendeTerminal(d, Hub.Terminal),
                    Acao = d.Tipo switch
                    {
                        TipoDispositivo.Cancela => "Abrir cancela",
                        TipoDispositivo.Catraca => "Liberar catraca",
                        _ => "Acionar"
                    }
                });
            return Results.Ok(lista);
        }));

        grupo.MapPost("/{id:int}/acionar", async (int id, AcionarReq? req, HttpContext ctx) =>
        {
            // The session is checked here directly, and checks run in this order: session 401,
            // module 403, administrator 403, reason 400.
            var u = ServidorMobile.UsuarioDaRequisicao(ctx);
            if (u is null)
                return Rotas.Erro("Sessão expirada. Entre novamente.", 401);
            if (!Hub.ModuloLigado())
                return Rotas.Erro(Hub.MensagemModulo(), 403);
            if (!u.EhAdministrador)
                return Rotas.Erro("Somente administradores podem acionar dispositivos pelo celular.", 403);

            var motivo = req?.Motivo?.Trim();
            if (string.IsNullOrEmpty(motivo))
                return Rotas.Erro("Informe o motivo do acionamento.", 400);
            // Applied after Trim, so a 250-character reason keeps its first 200 characters.
            if (motivo.Length > 200) motivo = motivo[..200];

            try
            {
                Dominio.Dispositivo? d = null;
                // d is assigned inside the lambda and read only after the await has finished.
                await Task.Run(() => d = new DispositivoServico().Obter(id));
                if (d is null) return Rotas.Erro("Dispositivo não encontrado.", 404);
                if (!TiposDispositivo.Acionavel(d.Tipo))
                    return Rotas.Erro("Este dispositivo não pode ser acionado.", 400);

                // A failed actuation is answered with 502 and Hub's own message.
                var r = await Hub.AcionarDetalhadoAsync(id, motivo, u.Id, origem: "Mobile");
                return r.Sucesso
                    ? Results.Ok(new { ok = true, mensagem = r.Mensagem })
                    : Rotas.Erro(r.Mensagem, 502);
            }
            catch (Exception) { return Rotas.Erro("Erro interno no servidor.", 500); }
        });
    }

    public record AcionarReq(string? Motivo);

    // Le o corpo ate CorpoMaximo bytes; null se passar disso.
    private static async Task<string?> LerCorpoAsync(HttpRequest req)
    {
        using var ms = new System.IO.MemoryStream();
        // The body is read in 512-byte chunks, and the size is checked before each write, so 2048
        // bytes are accepted; after four full chunks, any further byte makes the read return null.
        var buf = new byte[512];
        int n;
        while ((n = await req.Body.ReadAsync(buf)) > 0)
        {
            if (ms.Length + n > CorpoMaximo) return null;
            ms.Write(buf, 0, n);
        }
        // The collected bytes are decoded as UTF-8.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    // Valor escalar do JSON como texto; objeto/array viram o JSON bruto.
    private static string? Texto(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.Object or JsonValueKind.Array => v.GetRawText(),
        _ => v.ToString()
    };

    private static string Ip(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is not null && ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        // Without a remote address, "?" is used.
        return ip?.ToString() ?? "?";
    }

    // Atualiza e le o contador num so passo: janela vencida reinicia,
    // senao soma 1.
    private static bool DentroDoLimite(string origem)
    {
        // Capacity matters only for an origin that is not yet tracked, because known origins just
        // update their entry.
        DateTime agora = DateTime.UtcNow;
        // Com o dicionario cheio, so cria registro novo se conseguir podar
        // entradas que ja sairam da janela.
        if (!Fluxo.ContainsKey(origem) && Fluxo.Count >= CapacidadeFluxo)
        {
            lock (PodaFluxo)
            {
                // Checked again inside the lock, since another thread may already have pruned
                // while this one waited.
                if (Fluxo.Count >= CapacidadeFluxo)
                {
                    foreach (var kvp in Fluxo)
                    {
                        var (chave, c) = (kvp.Key, kvp.Value);
                        // Removes entries whose window began more than 10 s ago, because they
                        // would be reset anyway.
                        if (agora - c.Inicio > Janela) Fluxo.TryRemove(chave, out _);
                    }
                }
                // Still full after pruning: the new origin is refused as if it were over the
                // limit.
                if (Fluxo.Count >= CapacidadeFluxo) return false;
            }
        }
        // Windows are fixed, not sliding: the first event at t=0 opens a window, the 31st before
        // t=10 s is refused, refused events still raise the count, and an event after t=10 s
        // resets the count to 1.
        return Fluxo.AddOrUpdate(origem,
            _ => new Contagem(agora, 1),
            (_, c) => agora - c.Inicio > Janela ? new Contagem(agora, 1) : c with { Quantidade = c.Quantidade + 1 }
        ).Quantidade <= EventosPorJanela;
    }
}
