/*
 * Lists the read-only query tools an assistant model can call and hides those that require cost
 * visibility when the caller lacks that permission. A call by name parses its JSON arguments,
 * wraps them in Entrada and runs the matching query through LeituraLimitada.Executar, which
 * supplies the AppDbContext. Failures come back as JSON error objects from Erro rather than as
 * exceptions. Shared helpers fill in default periods, swap inverted ones and clamp them to 400
 * days, convert days to UTC bounds, round values and shrink item counts until the serialized
 * result fits in 8192 bytes.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static partial class AssistenteFerramentas
{
    /// <summary>
    /// Limitar measures this ceiling in UTF-8 bytes, not characters, so accented Portuguese text
    /// uses up the budget faster than its string length suggests.
    /// </summary>
    public const int LimiteBytes = 8192;
    /// <summary>
    /// This is an inclusive count of days: a period that starts and ends on the same day counts as
    /// 1.
    /// </summary>
    public const int MaxDiasPeriodo = 400;
    /// <summary>
    /// This is advertised to the model as the maximum of every "limite" parameter in Todas.
    /// </summary>
    public const int MaxLimite = 50;

    private static readonly JsonSerializerOptions Json;
    private static readonly object De;
    private static readonly object Ate;

    /// <summary>Lista única de ferramentas: cada uma aparece exatamente uma vez,
    /// no grupo do seu assunto (<see cref="FerramentaAssistente.Assunto"/>).</summary>
    public static readonly IReadOnlyList<FerramentaAssistente> Todas = new FerramentaAssistente[]
    {
        // Vendas
        Fer(Vendas, "vendas_resumo", false, "Consultando suas vendas", "Somando as vendas", "Vendas e faturamento no período",
            "Use para perguntas sobre total vendido, faturamento, ticket médio, quantidade de vendas, cancelamentos e por forma de pagamento/operador.",
            Obj(("de", Texto("Início do período, AAAA-MM-DD (opcional)")), ("ate", Texto("Fim do período, AAAA-MM-DD (opcional)")))),
        Fer(Vendas, "produtos_mais_vendidos", false, "Conferindo os produtos mais vendidos", "Ordenando os produtos por quantidade vendida", "Produtos mais vendidos (ranking)",
            "Use para ranking de produtos mais/menos vendidos por quantidade ou valor, num período.",
            Obj(("de", Texto("Início, AAAA-MM-DD (opcional)")), ("ate", Texto("Fim, AAAA-MM-DD (opcional)")),
                ("por", Opcoes("Critério do ranking", "menos_vendidos", "quantidade", "valor")),
                ("limite", Inteiro("Quantos no máximo (padrão 10)", 1, MaxLimite)))),
        Fer(Vendas, "caixa_resumo", false, "Conferindo seus caixas", "Verificando o fechamento dos caixas", "Caixa e sangrias",
            "Use para: caixas abertos/em fechamento, quem fechou cada caixa, sangrias (motivo, quem autorizou, permissão usada) e sobras/faltas por forma no fechamento.",
            Obj(("de", Texto("Início do período (opcional)")), ("ate", Texto("Fim do período (opcional)")),
                ("limite", Inteiro("Máximo de caixas (padrão 30)", 1, MaxLimite)))),
        Fer(Vendas, "posto_resumo", false, "Conferindo as vendas do posto", "Somando as vendas de combustível", "Posto de combustível",
            "Use para perguntas sobre o posto: vendas e faturamento de combustível por período, quanto vendeu de cada bico/produto, e o preço atual de cada bico (GasolinaComum, GasolinaAditivada, Etanol, Diesel).",
            Obj()),

        // Produtos e Estoque
        Fer(Produtos, "estoque_baixo", false, "Conferindo os produtos com estoque baixo", "Filtrando os produtos com estoque baixo", "Estoque baixo e sem giro",
            "Use para listar produtos com estoque abaixo do mínimo, esgotados ou sem venda há X dias.",
            Obj(("tipo", Opcoes("Tipo da lista: abaixo_do_minimo (padrão), esgotados ou parados", "abaixo_do_minimo", "esgotados", "parados")),
                ("dias_sem_venda", Inteiro("Só para tipo=parados: dias sem venda (padrão 30)", 1, 3650)),
                ("limite", Inteiro("Máximo de itens (padrão 20)", 1, MaxLimite)))),
        Fer(Produtos, "produtos_buscar", false, "Buscando os produtos", "Procurando os produtos no cadastro", "Busca de produtos",
            "Use para localizar produtos por nome, marca, GTIN ou setor e ver estoque total, preço e se é por peso.",
            Obj(("busca", Texto("Texto a buscar (vazio lista os itens ativos)")),
                ("limite", Inteiro("Máximo de itens (padrão 20)", 1, MaxLimite)))),
        Fer(Produtos, "margem_produtos", true, "Conferindo as margens dos produtos", "Calculando as margens dos produtos", "Margem e lucro bruto por produto",
            "Use para perguntas sobre margem de lucro, lucratividade e lucro bruto: estima com o custo atual do produto × quantidade vendida em cada período da venda (lucro bruto, sem rateio de despesas).",
            Obj(("de", Texto("Início, AAAA-MM-DD (opcional)")), ("ate", Texto("Fim, AAAA-MM-DD (opcional)")),
                ("por", Opcoes("Critério do ranking: maior_margem_pct (padrão), menor_margem_pct ou maior_lucro_bruto", "maior_margem_pct", "menor_margem_pct", "maior_lucro_bruto")),
                ("limite", Inteiro("Máximo de itens (padrão 15)", 1, MaxLimite)))),
        Fer(Produtos, "validade_proxima", false, "Conferindo as validades", "Verificando os produtos perto do vencimento", "Validade próxima",
            "Use para perguntas sobre validade/vencimento: produtos já vencidos ou que vencem nos próximos N dias, agrupados por lote com custo unitário.",
            Obj(("dias_a_frente", Inteiro("Janela em dias a partir de hoje (padrão 10)", 1, 365)),
                ("limite", Inteiro("Máximo de itens (padrão 20)", 1, MaxLimite)))),

        // Financeiro
        Fer(Financeiro, "financeiro_resumo", false, "Conferindo as contas", "Somando as contas a pagar e receber", "Contas a pagar e receber",
            "Use para resumo financeiro: total pendente a pagar/receber, com breakdown de a pagar por categoria.", Obj()),

        // Pedidos
        Fer(Pedidos, "pedidos_abertos", false, "Conferindo os pedidos abertos", "Listando os pedidos abertos", "Pedidos em aberto",
            "Use para verificar pedidos que ainda não viraram venda (orçamentos/entrega/reservas pendentes).",
            Obj(("dias_em_aberto", Inteiro("Só os parados há mais de X dias (opcional, ex: 7)", 0, 3650)),
                ("limite", Inteiro("Máximo de itens (padrão 25)", 1, MaxLimite))))
    };

    private static readonly string[] DiasSemana;
    private static readonly Dictionary<StatusPedido, string> StatusTexto;
    private static readonly Dictionary<TipoPedido, string> TipoTexto;

    /// <summary>
    /// Builds a JSON Schema fragment for a string parameter; the anonymous object's property names
    /// become the schema keywords.
    /// </summary>
    private static object Texto(string descricao) => new { type = "string", description = descricao };

    /// <summary>
    /// The minimum and maximum only tell the model the accepted range; nothing in this method
    /// enforces it.
    /// </summary>
    private static object Inteiro(string descricao, int min, int max) =>
        new { type = "integer", description = descricao, minimum = min, maximum = max };

    /// <summary>
    /// The @ only lets the C# keyword be used as an identifier, so the serialized property is named
    /// "enum".
    /// </summary>
    private static object Opcoes(string descricao, params string[] valores) =>
        new { type = "string", description = descricao, @enum = valores };

    /// <summary>
    /// Without cost permission, any tool with ExigeCustos set is dropped; in Todas only
    /// margem_produtos is marked true.
    /// </summary>
    public static IEnumerable<FerramentaAssistente> Disponiveis(bool podeVerCustos) => Todas.Where(f => podeVerCustos || !f.ExigeCustos);

    /// <summary>
    /// Does a linear search by exact name; an unknown name gets the generic progress text instead
    /// of null.
    /// </summary>
    public static string Progresso(string nome) => Todas.FirstOrDefault(f => f.Nome == nome)?.Progresso ?? "Consultando os dados";

    /// <summary>Parse do <c>argumentos_json</c> retornado pelo modelo.
    /// Nunca lança: entrada malformada vira trilho de erro.
    /// <c>null</c>/vazio equivale a <c>{}</c> (todas as ferramentas têm tudo opcional).</summary>
    public static string Executar(string nome, string? entradaJson, ContextoFerramenta ctx)
    {
        // Only parse errors are caught here; errors raised while running the query are handled by
        // the JsonElement overload.
        try
        {
            // Null or whitespace input becomes "{}". The JsonElement passed on is only valid while
            // doc is alive, which works here because the inner call has already turned its result
            // into a string before doc is disposed.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(entradaJson) ? "{}" : entradaJson);
            return Executar(nome, doc.RootElement, ctx);
        }
        catch (JsonException)
        {
            return Erro("Parâmetros da consulta inválidos (JSON malformado).");
        }
    }

    /// <summary>Ponto único de despacho read-only, executado via <c>LeituraLimitada</c>.
    /// Qualquer exceção vira trilho de erro serializado.
    /// Argumento ausente ou valor de tipo errado cai no <c>Entrada</c> de defaults, nunca lança.</summary>
    public static string Executar(string nome, JsonElement entrada, ContextoFerramenta ctx)
    {
        try
        {
            // A root that is not an object, such as an array or a number, becomes a default
            // (Undefined) element, so Entrada sees no arguments and every tool falls back to its
            // defaults.
            var e = new Entrada(entrada.ValueKind == JsonValueKind.Object ? entrada : default);
            // The names here must match the Nome values in Todas exactly; a tool listed there but
            // missing here would be offered to the model and then rejected as unknown.
            Func<AppDbContext, Entrada, ContextoFerramenta, string>? consulta = nome switch
            {
                "vendas_resumo" => VendasResumo,
                "produtos_mais_vendidos" => ProdutosMaisVendidos,
                "estoque_baixo" => EstoqueBaixo,
                "produtos_buscar" => ProdutosBuscar,
                "margem_produtos" => MargemProdutos,
                "caixa_resumo" => CaixaResumo,
                "financeiro_resumo" => FinanceiroResumo,
                "validade_proxima" => ValidadeProxima,
                "pedidos_abertos" => PedidosAbertos,
                "posto_resumo" => PostoResumo,
                _ => null,
            };
            if (consulta is null) return Erro($"Ferramenta desconhecida: {nome}.");
            // The lambda captures the parsed Entrada and the context, and the time budget comes
            // from LeituraLimitada.AssistenteSegundos.
            return LeituraLimitada.Executar(LeituraLimitada.AssistenteSegundos, db => consulta(db, e, ctx));
        }
        catch (RegraNegocioException ex)
        {
            // Business-rule messages reach the model word for word. This catch must stay before
            // the general Exception catch, or it would never be reached.
            return Erro(ex.Message);
        }
        catch (Exception ex)
        {
            // GetBaseException exposes the innermost cause, which is usually the provider's
            // message rather than a wrapper's.
            return Erro("Falha ao consultar o banco de dados: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Defaults da regra "tudo opcional": período em aberto vira
    /// <paramref name="padraoDe"/>..<paramref name="padraoAte"/>, de/ate invertidos
    /// se cruzam, e qualquer pedido acima de <see cref="MaxDiasPeriodo"/> dias é
    /// reduzido para os <c>MaxDiasPeriodo</c> dias mais recentes.</summary>
    public static (DateOnly De, DateOnly Ate, string? Aviso) NormalizarPeriodo(DateOnly? de, DateOnly? ate, DateOnly padraoDe, DateOnly padraoAte)
    {
        // Defaults are applied before the swap check, so a single given bound can also end up
        // swapped with a default.
        var dataDe = de ?? padraoDe;
        var dataAte = ate ?? padraoAte;
        // For example, de on day 20 and ate on day 10 come out as the period from day 10 to day
        // 20.
        if (dataDe > dataAte)
        {
            (dataDe, dataAte) = (dataAte, dataDe);
        }

        string? aviso = null;
        // The +1 makes the count inclusive. Example: day 1 through day 401 is 401 days, which is
        // more than 400, so dataDe moves to ate minus 399, which is day 2. The end of the period
        // is always kept.
        if (dataAte.DayNumber - dataDe.DayNumber + 1 > MaxDiasPeriodo)
        {
            dataDe = dataAte.AddDays(-(MaxDiasPeriodo - 1));
            aviso = $"Período reduzido para os últimos {MaxDiasPeriodo} dias (máximo permitido por consulta).";
        }

        return (dataDe, dataAte, aviso);
    }

    /// <summary>
    /// Both days are passed as local midnight; Periodo.EmUtc decides how the end becomes an
    /// exclusive bound.
    /// </summary>
    private static (DateTime DeUtc, DateTime AteExclusivoUtc) Utc(DateOnly de, DateOnly ate) =>
        Periodo.EmUtc(de.ToDateTime(TimeOnly.MinValue), ate.ToDateTime(TimeOnly.MinValue));

    /// <summary>Dia civil (fuso do servidor) de um instante UTC.</summary>
    private static DateOnly DiaLocal(DateTime utc) => DateOnly.FromDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());

    /// <summary>
    /// Invariant culture keeps the dates in a fixed yyyy-MM-dd form whatever the server's culture.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Arredondamento comercial (away from zero) em 2 casas — monetário.</summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Arredondamento em 3 casas (away from zero).</summary>
    private static decimal Q3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

    /// <summary>1 decimal se o todo for diferente de zero; <c>null</c> se zero (evita divisão por zero).</summary>
    private static decimal? Pct(decimal parte, decimal todo) =>
        todo == 0 ? null : Math.Round(parte / todo * 100m, 1, MidpointRounding.AwayFromZero);

    /// <summary>Trilho de erro fixo (JSON): serialização de um objeto trivial não falha.</summary>
    public static string Erro(string mensagem) => JsonSerializer.Serialize(new { erro = mensagem }, Json);

    /// <summary>Teto de <see cref="LimiteBytes"/> bytes do JSON resultante. Se o conteúdo passar,
    /// monta de novo com os <c>itens</c> reduzidos a 2/3 a cada tentativa; se até com 0 itens
    /// não couber, trilho de erro pedindo pergunta mais específica.</summary>
    public static string Limitar(Func<int, object> montar, int itens)
    {
        // A negative count is treated as zero, so the loop still tries once with no items.
        var n = Math.Max(0, itens);
        while (true)
        {
            // montar runs again on every attempt, so it must be able to rebuild the whole payload
            // from any smaller n.
            var json = JsonSerializer.Serialize(montar(n), Json);
            if (Encoding.UTF8.GetByteCount(json) <= LimiteBytes)
            {
                return json;
            }

            // The zero-item version is tried before giving up, so the error only appears when even
            // the fixed part of the payload is too big.
            if (n == 0)
            {
                return Erro("O resultado ficou grande demais. Faça uma pergunta mais específica (período menor ou menos itens).");
            }

            // Integer division always ends at 0. Example: 30 becomes 20, then 13, 8, 5, 3, 2, 1
            // and 0, so there are at most nine tries from 30.
            n = n * 2 / 3;
        }
    }

    /// <summary>
    /// When the list already fits, the same list instance is returned. The flag is only ever set to
    /// true, so the caller must start it at false and can share it across several cuts.
    /// </summary>
    private static List<T> Cortar<T>(List<T> lista, int n, ref bool truncado)
    {
        if (lista.Count <= n)
        {
            return lista;
        }

        truncado = true;
        return lista.Take(n).ToList();
    }

    /// <summary>Breakdown de vendas concluídas por forma de pagamento: o valor total vai pelos
    /// <c>VendaPagamento</c>; vendas concluídas SEM nenhum registro de pagamento caem no
    /// fallback pela forma declarada em <c>Venda.FormaPagamento</c>, mantendo
    /// <c>sum(formas) == total</c>.</summary>
    private static List<FormaTotal> PorForma(AppDbContext db, IQueryable<Venda> concluidas)
    {
        // ids stays a query rather than a loaded list, so the Contains below works as a subquery
        // on the database.
        var ids = concluidas.Select(v => v.Id);
        var porPagamento = db.VendaPagamentos.AsNoTracking()
            .Where(p => ids.Contains(p.VendaId))
            .GroupBy(p => p.Forma)
            .Select(g => new { Forma = g.Key, Total = g.Sum(p => p.Valor), Qtd = g.Count() })
            .ToList();
        // This picks up only completed sales that have no payment rows at all, so a sale is never
        // counted both by its payments and by its declared form.
        var porDeclarada = concluidas.Where(v => !db.VendaPagamentos.Any(p => p.VendaId == v.Id))
            .GroupBy(v => v.FormaPagamento)
            .Select(g => new { Forma = g.Key, Total = g.Sum(v => v.Total), Qtd = g.Count() })
            .ToList();
        // The two lists are merged in memory. A form that appears in both has its totals and
        // counts added together, and the result is sorted with the largest total first.
        return porPagamento.Concat(porDeclarada)
            .GroupBy(x => x.Forma)
            .Select(g => new FormaTotal(g.Key, g.Sum(x => x.Total), g.Sum(x => x.Qtd)))
            .OrderByDescending(x => x.Total)
            .ToList();
    }
}
