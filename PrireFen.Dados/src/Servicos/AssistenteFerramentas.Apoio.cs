using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Apoio das ferramentas do assistente: a montagem da lista, a leitura dos parâmetros e a formatação.</summary>
public static partial class AssistenteFerramentas
{
    // Assuntos que agrupam a lista de ferramentas.
    private const string Vendas = "Vendas";
    private const string Produtos = "Produtos";
    private const string Financeiro = "Financeiro";
    private const string Pedidos = "Pedidos";

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    static AssistenteFerramentas()
    {
        // Nulos ficam fora do JSON (o "lista_truncada" só aparece quando vale), e os acentos vão como
        // texto: o resultado é menor e o modelo lê melhor.
        Json = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        // Na ordem de DayOfWeek (domingo = 0).
        DiasSemana = ["domingo", "segunda", "terça", "quarta", "quinta", "sexta", "sábado"];
        StatusTexto = new()
        {
            [StatusPedido.Aberto] = "aberto", [StatusPedido.EmPreparo] = "em preparo", [StatusPedido.Pronto] = "pronto",
            [StatusPedido.SaiuParaEntrega] = "saiu para entrega", [StatusPedido.Entregue] = "entregue",
            [StatusPedido.Finalizado] = "finalizado", [StatusPedido.Cancelado] = "cancelado",
        };
        TipoTexto = new()
        {
            [TipoPedido.Comanda] = "comanda", [TipoPedido.Mesa] = "mesa", [TipoPedido.Balcao] = "balcão",
            [TipoPedido.Delivery] = "delivery", [TipoPedido.Retirada] = "retirada", [TipoPedido.Totem] = "totem",
            [TipoPedido.Web] = "web", [TipoPedido.Aplicativo] = "aplicativo",
        };
    }

    /// <summary>
    /// Uma ferramenta da lista: o assunto que a agrupa, o nome, se expõe custos, a frase de progresso, a frase
    /// do que ela faz por dentro (só documenta a lista), o título e a descrição (os dois vão ao modelo) e as
    /// propriedades dos parâmetros, todos opcionais.
    /// </summary>
    private static FerramentaAssistente Fer(string assunto, string nome, bool exigeCustos, string progresso,
        string etapa, string titulo, string descricao, IReadOnlyDictionary<string, object> propriedades)
        => new(nome, titulo + ". " + descricao, progresso, propriedades, [], exigeCustos) { Assunto = assunto };

    /// <summary>As propriedades do schema de parâmetros (nome → schema), na ordem dada.</summary>
    private static IReadOnlyDictionary<string, object> Obj(params (string Nome, object Schema)[] propriedades)
        => propriedades.ToDictionary(p => p.Nome, p => p.Schema);

    /// <summary>
    /// Os argumentos que o modelo mandou. Argumento ausente ou de tipo errado vale o padrão; nada aqui lança.
    /// </summary>
    public sealed class Entrada(JsonElement raiz)
    {
        private JsonElement? Valor(string nome) =>
            raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty(nome, out var v)
            && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v : null;

        /// <summary>Texto do argumento (número vira texto); null se ausente ou vazio.</summary>
        public string? Texto(string nome) => Valor(nome) switch
        {
            { ValueKind: JsonValueKind.String } v => string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString(),
            { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
            _ => null,
        };

        /// <summary>Data AAAA-MM-DD (ou dd/mm/aaaa); null se ausente ou ilegível.</summary>
        public DateOnly? Data(string nome) => LerData(Texto(nome));

        /// <summary>Inteiro dentro de [min, max]; ausente ou ilegível vale o padrão.</summary>
        public int Inteiro(string nome, int padrao, int min, int max)
        {
            int? lido = Valor(nome) switch
            {
                { ValueKind: JsonValueKind.Number } v when v.TryGetDecimal(out var d) => (int)Math.Clamp(Math.Truncate(d), int.MinValue, int.MaxValue),
                { ValueKind: JsonValueKind.String } v when int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
                _ => null,
            };
            return Math.Clamp(lido ?? padrao, min, max);
        }
    }

    /// <summary>Data em texto: AAAA-MM-DD, ou dd/mm/aaaa; null se vazia ou ilegível.</summary>
    private static DateOnly? LerData(string? texto)
    {
        var t = texto?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        return DateOnly.TryParseExact(t, ["yyyy-MM-dd", "dd/MM/yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>Variação percentual sobre o período anterior (1 casa); null sem base (anterior nulo ou zero).</summary>
    private static decimal? Var(decimal atual, decimal? anterior) =>
        anterior is { } a && a != 0 ? Math.Round((atual - a) / a * 100m, 1, MidpointRounding.AwayFromZero) : null;

    /// <summary>Arredonda dinheiro em 2 casas (away from zero).</summary>
    private static decimal Ar(decimal v) => R2(v);

    private static decimal? Ar(decimal? v) => v is { } x ? R2(x) : null;

    /// <summary>Quantidade em texto pt-BR, até 3 casas: 2,5 → "2,5".</summary>
    private static string Fmt(decimal v) => v.ToString("#,##0.###", PtBr);

    /// <summary>Data em dd/mm/aaaa; "—" sem data.</summary>
    private static string FormatarData(DateOnly? d) => d is { } x ? x.ToString("dd/MM/yyyy", PtBr) : "—";

    /// <summary>Instante UTC em dd/mm/aaaa hh:mm no fuso local.</summary>
    private static string FormatarDataHora(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr);
}
