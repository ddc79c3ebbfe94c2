using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Operação de escrita ligada a uma chave que o aparelho manda uma vez por operação. A chave e o
/// conteúdo ficam guardados; reenviar a mesma devolve o que a primeira vez gerou, sem gravar outra;
/// chave repetida com conteúdo diferente é recusada.
/// </summary>
public static class OperacaoUnicaServico
{
    /// <summary>Mensagem de chave repetida com conteúdo diferente.</summary>
    public const string MensagemDiferente =
        "A mesma operação foi enviada com itens diferentes. Nada foi gravado: confira e envie de novo.";

    /// <summary>
    /// Roda a operação na transação em volta da chamada. Se alguém já fez a mesma operação, a
    /// resposta dela volta e acao nem é chamada. A linha que registra a chave entra na mesma
    /// transação da operação: duas chamadas ao mesmo tempo não gravam duas vezes, e um rollback não
    /// deixa a chave registrada sem a operação.
    /// </summary>
    public static T Executar<T>(
        AppDbContext db,
        Guid chave,
        string tipo,
        string hashConteudo,
        Func<T> acao,
        Func<T, int?> id,
        Func<int, T> recarregar)
    {
        // An operation without a key would share one row with every other keyless call, and each
        // would get back the first one's result, so it is refused before anything is written.
        if (chave == Guid.Empty)
        {
            throw new RegraNegocioException(
                "Operação sem chave. Feche e abra a tela e tente de novo.");
        }

        // Com uma transação externa ela fica: o Commit de baixo só acontece quando esta é a dona.
        using var tx = db.Database.CurrentTransaction == null ? db.Database.BeginTransaction() : null;
        var agora = DateTime.UtcNow;

        // ON CONFLICT DO NOTHING: duas chamadas chegam juntas e a que ganha grava a operação
        // inteira; a outra acha a chave e repete a resposta. A linha entra antes da operação na
        // mesma transação: se a operação falhar no meio, o rollback leva a linha junto e o reenvio
        // passa limpo.
        var inseriu = db.Database.ExecuteSqlInterpolated(
            $"""
            INSERT INTO operacoes_unicas (chave, tipo, hash_conteudo, criado_em) VALUES ({chave}, {tipo}, {hashConteudo}, {agora})
            ON CONFLICT (chave) DO NOTHING
            """);
        // Zero rows means the key already exists. ON CONFLICT waits for a concurrent insert of the
        // same key to finish, so the row read below is already committed.
        if (inseriu != 1)
        {
            var feita = db.OperacoesUnicas.AsNoTracking().Single(o => o.Chave == chave);
            // Same key but a different type or hash counts as a different request, so nothing is
            // repeated.
            if (feita.Tipo != tipo || feita.HashConteudo != hashConteudo)
            {
                throw new RegraNegocioException(MensagemDiferente);
            }
            // ResultadoId is null when id returned null for the first result; recarregar then
            // receives 0.
            var repetida = recarregar(feita.ResultadoId.GetValueOrDefault());
            tx?.Commit();
            return repetida;
        }

        var resultado = acao();
        // A null id leaves resultado_id empty; the operation still counts as done.
        if (id(resultado) is { } resultadoId)
        {
            db.Database.ExecuteSqlInterpolated(
                $"UPDATE operacoes_unicas SET resultado_id = {resultadoId} WHERE chave = {chave}");
        }
        tx?.Commit();
        return resultado;
    }

    /// <summary>
    /// Fields are included so that public fields also change the hash.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        IncludeFields = true,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { SoComValor }
        },
    };

    private static void SoComValor(System.Text.Json.Serialization.Metadata.JsonTypeInfo tipo)
    {
        // Only objects have properties to filter; arrays and values pass unchanged.
        if (tipo.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object)
        {
            return;
        }
        foreach (var prop in tipo.Properties)
        {
            // For a non-nullable value type the default is its zero instance, such as 0 or false;
            // for references and Nullable it is null.
            var padrao = prop.PropertyType.IsValueType && Nullable.GetUnderlyingType(prop.PropertyType) == null
                ? Activator.CreateInstance(prop.PropertyType)
                : null;
            // Null values, default values and empty collections are left out, so a new member left
            // at its default keeps the old hash. The string case comes before IEnumerable: without
            // it an empty string would be dropped as an empty collection.
            prop.ShouldSerialize = (_, valor) => valor switch
            {
                null => false,
                _ when valor.Equals(padrao) => false,
                string => true,
                System.Collections.IEnumerable colecao => colecao.GetEnumerator().MoveNext(),
                _ => true,
            };
        }
    }

    // A escrita ordena as propriedades dos objetos, mantém a ordem dos arrays e escreve os números
    // sem zeros à direita, para o mesmo conteúdo dar sempre o mesmo texto.
    private static void Escrever(System.Text.Json.Nodes.JsonNode? no, StringBuilder s)
    {
        switch (no)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                s.Append('{');
                foreach (var (nome, filho) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    // A null member is dropped like an absent one; nulls inside arrays are kept.
                    if (filho == null) continue;
                    s.Append(JsonSerializer.Serialize(nome)).Append(':');
                    Escrever(filho, s);
                    // The trailing comma only has to be stable, because this text is hashed and
                    // never parsed.
                    s.Append(',');
                }
                s.Append('}');
                break;
            case System.Text.Json.Nodes.JsonArray arr:
                s.Append('[');
                foreach (var item in arr)
                {
                    Escrever(item, s);
                    s.Append(',');
                }
                s.Append(']');
                break;
            case System.Text.Json.Nodes.JsonValue valor when valor.GetValueKind() == JsonValueKind.Number:
                var cru = valor.ToJsonString();
                // Example: 1.50 and 1.5 both become "1.5". A number outside decimal's range keeps
                // its raw text.
                s.Append(decimal.TryParse(cru, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? d.ToString("0.############################",
                        System.Globalization.CultureInfo.InvariantCulture)
                    : cru);
                break;
            case null:
                s.Append("null");
                break;
            default:
                s.Append(no.ToJsonString());
                break;
        }
    }

    /// <summary>SHA-256 do conteúdo da operação, para comparar se o reenvio é o mesmo pedido.</summary>
    public static string Hash(object conteudo)
    {
        var s = new StringBuilder();
        Escrever(JsonSerializer.SerializeToNode(conteudo, Json), s);
        // The hash is lowercase hex, 64 characters, and is compared as text with the stored hash.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s.ToString())));
    }
}
