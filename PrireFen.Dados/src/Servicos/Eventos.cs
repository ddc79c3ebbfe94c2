using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static class Eventos
{
    /// <summary>
    /// Listeners subscribe to this single database channel; the logical channel travels inside the
    /// payload as "c", so adding a channel never needs a new LISTEN.
    /// </summary>
    public const string CanalBanco = "obveria_eventos";
    public const string PrefixoTela = "tela:";

    // pg_notify aceita no máximo 8000 bytes. Dentro de uma transação ele só segura a notificação até o commit,
    // por isso o limite é validado ANTES: falhar na hora é melhor do que sumir no meio do caminho.
    private const int LimiteBytes = 7900;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Acentos saem como estão: o envelope é decodificado em JAVASCRIPT, e "\u00C7" apareceria literalmente ao usuário.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    // Vocabulário FECHADO: sem ele qualquer programador gera um canal novo com uma grafia nova e a notificação manda para um canal ninguém escuta, sem erro nenhum.
    public static IReadOnlyList<string> Canais { get; } = ["pedidos", "cozinha", "mesa", "chamado", "caixa", "liberacao", "alerta", "preco", "manutencao"];

    /// <summary>
    /// Besides the fixed list, only "tela:" followed by 1 to 60 characters with no control
    /// characters is accepted. Both checks are case-sensitive, so "Caixa" is rejected.
    /// </summary>
    public static bool CanalValido(string canal) =>
        Canais.Contains(canal)
        || (canal.StartsWith(PrefixoTela, StringComparison.Ordinal)
            && canal.Length > PrefixoTela.Length && canal.Length <= PrefixoTela.Length + 60
            && !canal.Any(char.IsControl));

    internal static string Carga(string canal, object? dados) => Montar(canal, dados);

    /// <summary>
    /// ExecuteSql turns both interpolated values into parameters, so the payload is never spliced
    /// into the SQL text.
    /// </summary>
    public static void Publicar(AppDbContext db, string canal, object? dados) =>
        db.Database.ExecuteSql($"SELECT pg_notify({CanalBanco}, {Montar(canal, dados)})");

    /// <summary>Quem escuta do lado de fora (o host do Obveria) usa a MESMA conexão dela: sem isso o evento sairia do banco numa transação à parte, que nunca chegaria a ser confirmada e a notificação morreria com ela.</summary>
    internal static void Notificar(Npgsql.NpgsqlConnection con, string canal, object? dados)
    {
        using var comando = new Npgsql.NpgsqlCommand("SELECT pg_notify(@c, @p)", con);
        comando.Parameters.AddWithValue("c", CanalBanco);
        comando.Parameters.AddWithValue("p", Montar(canal, dados));
        comando.ExecuteNonQuery();
    }

    private static string Montar(string canal, object? dados)
    {
        if (!CanalValido(canal))
            throw new ArgumentException("Canal de eventos desconhecido: " + canal, nameof(canal));
        // The envelope is {"c": channel, "d": data}. Ler reads these same two keys, so renaming
        // one side breaks the other.
        var texto = JsonSerializer.Serialize(new { c = canal, d = dados }, Json);
        // The limit counts UTF-8 bytes, not characters. A text of 4000 "ç" is 8000 bytes and fails
        // here.
        if (System.Text.Encoding.UTF8.GetByteCount(texto) > LimiteBytes)
            throw new ArgumentException("Evento grande demais: envie só o id e o tipo, e deixe quem recebe ler o resto.", nameof(dados));
        return texto;
    }

    /// <summary>Para quem recebe, do lado de fora do banco, e decide se a carga serve. Falhou: <c>null</c> e nada acontece, nunca uma exceção que corte o laço de escuta.</summary>
    public static (string Canal, string DadosJson)? Ler(string carga)
    {
        try
        {
            using var doc = JsonDocument.Parse(carga);
            var canal = doc.RootElement.GetProperty("c").GetString();
            // A missing key, a non-object root or a non-string "c" throws inside the try and
            // returns null. A JSON null channel also gives null.
            return canal is null ? null : (canal, doc.RootElement.GetProperty("d").GetRawText());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
