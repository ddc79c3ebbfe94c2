// Substituto local do serviço de IA do assistente (a API de mensagens que o pacote Anthropic chama).
// O serviço de verdade não é alcançável aqui: este servidor HTTP no loopback fala o mesmo formato
// (POST /v1/messages e GET /v1/models/{id}) e faz o papel do modelo de um jeito fixo e sem números
// próprios: na primeira volta pede uma das ferramentas oferecidas na requisição (a que a pergunta
// nomear, senão a primeira; um objeto JSON na pergunta vira a entrada dela) e, quando recebe o
// resultado, responde com o texto desse resultado. Os números da resposta são os que a ferramenta
// do programa leu no banco.
// Uso: o pacote lê o endereço da variável de ambiente ANTHROPIC_BASE_URL; aponte-a para Endereco.
// Compilado pelo projeto tests/PrireFen.Desktop.Testes.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrireFen.Stubs;

public sealed class ServidorAssistente : IDisposable
{
    private readonly HttpListener _http = new();
    private int _usos;

    /// <summary>Base para ANTHROPIC_BASE_URL, ex.: http://127.0.0.1:5123</summary>
    public string Endereco { get; }

    /// <summary>Quantas requisições de mensagens chegaram.</summary>
    public int Requisicoes { get; private set; }

    public ServidorAssistente()
    {
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Endereco = $"http://127.0.0.1:{porta}";
        _http.Prefixes.Add(Endereco + "/");
        _http.Start();
        _ = Task.Run(AtenderAsync);
    }

    private async Task AtenderAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { return; }   // parado
            string corpo;
            using (var leitor = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) corpo = await leitor.ReadToEndAsync();
            var caminho = ctx.Request.Url!.AbsolutePath;
            JsonNode resposta;
            if (ctx.Request.HttpMethod == "POST" && caminho.EndsWith("/v1/messages"))
            {
                Requisicoes++;
                resposta = Responder(JsonNode.Parse(corpo)!);
            }
            else if (ctx.Request.HttpMethod == "GET" && caminho.Contains("/v1/models/"))
                resposta = new JsonObject { ["type"] = "model", ["id"] = caminho[(caminho.LastIndexOf('/') + 1)..], ["display_name"] = "Substituto", ["created_at"] = "2025-01-01T00:00:00Z" };
            else
            {
                ctx.Response.StatusCode = 404;
                resposta = new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "not_found_error", ["message"] = caminho } };
            }
            var bytes = Encoding.UTF8.GetBytes(resposta.ToJsonString());
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["request-id"] = "req_substituto";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>Uma volta do "modelo": pede a ferramenta, ou responde com o resultado dela.</summary>
    private JsonNode Responder(JsonNode req)
    {
        var mensagens = req["messages"]!.AsArray();
        var ultima = mensagens[^1]!["content"]!;
        var resultado = ultima is JsonArray blocos ? blocos.FirstOrDefault(b => (string?)b!["type"] == "tool_result") : null;
        var ferramentas = req["tools"]?.AsArray().Select(t => (string)t!["name"]!).ToList() ?? [];
        JsonObject bloco;
        string parada;
        if (resultado is null && ferramentas.Count > 0 && (string?)req["tool_choice"]?["type"] != "none")
        {
            var pergunta = Texto(ultima);
            var nome = ferramentas.FirstOrDefault(pergunta.Contains) ?? ferramentas[0];
            var (i, f) = (pergunta.IndexOf('{'), pergunta.LastIndexOf('}'));
            var entrada = i >= 0 && f > i ? JsonNode.Parse(pergunta[i..(f + 1)]) as JsonObject ?? new JsonObject() : new JsonObject();
            bloco = new JsonObject { ["type"] = "tool_use", ["id"] = $"toolu_substituto_{Interlocked.Increment(ref _usos)}", ["name"] = nome, ["input"] = entrada };
            parada = "tool_use";
        }
        else
        {
            var pedido = mensagens.SelectMany(m => m!["content"] as JsonArray ?? new JsonArray())
                .LastOrDefault(b => (string?)b!["type"] == "tool_use");
            var texto = resultado is null ? "Não consultei nenhuma ferramenta."
                : $"Consultei **{(string?)pedido?["name"]}**: {Texto(resultado["content"]!)}";
            bloco = new JsonObject { ["type"] = "text", ["text"] = texto };
            parada = "end_turn";
        }
        return new JsonObject
        {
            ["id"] = "msg_substituto_" + Requisicoes, ["type"] = "message", ["role"] = "assistant",
            ["model"] = (string?)req["model"], ["content"] = new JsonArray(bloco),
            ["stop_reason"] = parada, ["stop_sequence"] = null,
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = req.ToJsonString().Length / 4, ["output_tokens"] = bloco.ToJsonString().Length / 4,
                ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0,
            },
        };
    }

    /// <summary>O texto de um conteúdo: a string, ou os blocos de texto juntos.</summary>
    private static string Texto(JsonNode conteudo) => conteudo is JsonArray blocos
        ? string.Concat(blocos.Where(b => (string?)b!["type"] == "text").Select(b => (string?)b!["text"]))
        : (string?)conteudo ?? "";

    public void Dispose() => _http.Close();
}
