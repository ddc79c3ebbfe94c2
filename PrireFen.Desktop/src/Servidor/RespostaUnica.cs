using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace PrireFen.Desktop.Servidor;

/// <summary>
/// Garante que a repetição de um envio já recebido devolva a resposta original, sem refazer o
/// trabalho. Cobre o caso em que a repetida chega depois que a primeira terminou e respondeu com
/// sucesso, mas a resposta se perdeu no caminho.
///
/// O que é guardado é só o que saiu na resposta: status, tipo e corpo. A guarda vale para toda
/// escrita de <c>/api</c>: o cabeçalho é opt-in, então um cliente que nunca o envia segue gravando
/// exatamente como antes.
///
/// Memória. As respostas ficam só neste processo e não sobrevivem a um reinício; o teto
/// (<see cref="MaximoGuardadas"/>) limita o pior caso.
/// </summary>
internal static class RespostaUnica
{
    public const string Cabecalho = "X-Chave";
    internal const string CabecalhoRepetida = "X-Repetida";

    /// <summary>Quanto tempo uma resposta fica guardada para devolver em vez de refazer.</summary>
    internal static readonly TimeSpan Validade = TimeSpan.FromMinutes(15);

    // Sem isto um envio gigante seria montado inteiro na memória para calcular o hash.
    private const int TamanhoMaximo = 65_536;
    private const int MaximoGuardadas = 4_000;

    // Por IdUsuario, não global: sem o escopo, uma chave reaproveitada por outro usuário
    // devolveria dados que ele não criou.
    private static readonly ConcurrentDictionary<(int Usuario, Guid Chave), Entrada> Itens = new();

    internal static void Esquecer() => Itens.Clear();

    /// <summary>Lê a chave do cabeçalho, se veio uma válida.</summary>
    public static Guid? Chave(HttpContext ctx) =>
        Guid.TryParse(ctx.Request.Headers[Cabecalho].ToString(), out var g) && g != Guid.Empty
            ? g : null;

    public static async Task Passar(HttpContext ctx, Func<Task> proximo)
    {
        var req = ctx.Request;
        var chave = Chave(ctx);
        var eEscrita = chave is not null
                       && !HttpMethods.IsGet(req.Method) && !HttpMethods.IsHead(req.Method)
                       && req.Path.StartsWithSegments("/api")
                       && (req.ContentLength ?? 0) <= TamanhoMaximo;
        var usuario = eEscrita ? ServidorMobile.UsuarioDaRequisicao(ctx) : null;
        // Without a key, for reads, outside /api, for oversized bodies or with no user, the
        // request passes through untouched.
        if (chave is null || usuario is null)
        {
            await proximo();
            return;
        }

        var hash = await Hash(req);
        var id = (usuario.Id, chave.Value);
        var minha = new Entrada();
        var atual = Itens.GetOrAdd(id, minha);
        while (!ReferenceEquals(atual, minha))
        {
            // Only this waiter's own disconnect cancels the wait. The send it waits on keeps
            // running.
            Resposta? ok = await atual.Fim.Task.WaitAsync(ctx.RequestAborted);

            if (ok is null)
            {
                // Não guardar resposta de erro: o envio pode ter falhado por acaso, e a repetida
                // tem que poder tentar de novo.
                Itens.TryRemove(new(id, atual));
                // The removal above drops the key only while it still maps to the finished entry,
                // so a newer claimant is never evicted. Then this request retries the claim and
                // may become the one that runs the send.
                atual = Itens.GetOrAdd(id, minha);
                continue;
            }

            if (ok.Hash != hash)
            {
                await Rotas.Erro(
                    "Este envio já foi recebido com outro conteúdo. Confira antes de enviar de novo.",
                    409).ExecuteAsync(ctx);
                return;
            }

            ctx.Response.StatusCode = ok.Status;
            ctx.Response.ContentType = ok.Tipo;
            ctx.Response.Headers[CabecalhoRepetida] = "1";
            if (ok.Corpo.Length > 0)
                await ctx.Response.Body.WriteAsync(ok.Corpo, default);
            return;
        }

        Podar();
        var saida = ctx.Response.Body;
        using var copia = new MemoryStream();
        Resposta? resultado = null;
        ctx.Response.Body = copia;

        // A aplicação não é cancelada se a conexão cair no meio: ela termina e a resposta fica
        // guardada para a repetida.
        var caiu = ctx.RequestAborted;
        ctx.RequestAborted = CancellationToken.None;
        try
        {
            await proximo();
            // Só a resposta de sucesso (2xx) é guardada; o resto segue refazendo do zero.
            var status = ctx.Response.StatusCode;
            if (status is >= 200 and < 300)
                resultado = new Resposta(hash, ctx.Response.StatusCode, ctx.Response.ContentType, copia.ToArray());
        }
        finally
        {
            ctx.Response.Body = saida;
            ctx.RequestAborted = caiu;
            // Sai da tabela ANTES de avisar, não depois: quem chega com a mesma chave no instante
            // seguinte tem que nascer novo e refazer o envio, nunca parar esperando uma
            // resposta que não foi guardada.
            if (resultado is null) Itens.TryRemove(new(id, minha));
            minha.Fim.SetResult(resultado);
        }

        // The captured body is copied to the real stream only after the finally block has restored
        // it.
        copia.Position = 0;
        if (copia.Length > 0) await copia.CopyToAsync(saida);
    }

    /// <summary>
    /// Método, caminho e conteúdo: é o que define se a repetida quer o mesmo envio ou outro
    /// conteúdo que reaproveitou a chave.
    /// </summary>
    private static async Task<string> Hash(HttpRequest req)
    {
        req.EnableBuffering();
        using var ms = new MemoryStream();
        await ms.WriteAsync(Encoding.UTF8.GetBytes($"{req.Method}\n{req.Path}{req.QueryString}\n"));
        await req.Body.CopyToAsync(ms);
        // Rewinding lets the next handler read the body from the start. EnableBuffering is what
        // makes this stream seekable.
        req.Body.Position = 0;
        // GetBuffer avoids a copy, but only the first Length bytes are valid.
        return Convert.ToHexString(SHA256.HashData(ms.GetBuffer().AsSpan(0, (int)ms.Length)));
    }

    private static void Podar()
    {
        // A full scan runs only at 1000 entries or more, or when the count is a multiple of 50
        // (zero included). For example, 120 entries skip the scan and 150 run it.
        if (Itens.Count < MaximoGuardadas / 4 && Itens.Count % 50 != 0) return;

        var corte = DateTime.UtcNow - Validade;
        foreach (var (id, v) in Itens)
            if (v.Em < corte && v.Fim.Task.IsCompleted) Itens.TryRemove(id, out _);

        if (Itens.Count <= MaximoGuardadas) return;

        // Only completed entries are trimmed, oldest first. With many sends in flight, the count
        // can stay above the cap.
        foreach (var (id, _) in Itens.Where(x => x.Value.Fim.Task.IsCompleted)
                     .OrderBy(x => x.Value.Em).Take(Itens.Count - MaximoGuardadas).ToList())
            Itens.TryRemove(id, out _);
    }

    private sealed record Resposta(string Hash, int Status, string Tipo, byte[] Corpo);

    /// <summary>
    /// Um envio em curso. Quem chega com a mesma chave espera o resultado dele: a resposta
    /// guardada, ou nulo quando não houve o que guardar.
    /// </summary>
    private sealed class Entrada
    {
        /// <summary>
        /// Age is counted from the start of the first send, not from when its answer was stored.
        /// </summary>
        public readonly DateTime Em = DateTime.UtcNow;
        public readonly TaskCompletionSource<Resposta?> Fim = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
