/*
 * Builds a per-product gross margin ranking over completed sales in a date range and passes it,
 * with period totals, to a shared result builder. The period, limit and sort key come from the
 * input. Sales are filtered once and reused as a query. Sale items are summed per product, split
 * by whether a unit cost was recorded on the sale. Catalog data fills in the missing costs.
 * Products with no cost at all are dropped from the ranking, and the remaining ones are ranked and
 * cut to the limit.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static partial class AssistenteFerramentas
{
    /// <summary>
    /// Margem e lucro bruto por produto nas vendas concluídas do período (padrão: o mês até hoje). O custo
    /// de cada item é o gravado na venda; sem ele, o custo atual do cadastro. Produto sem custo nenhum fica
    /// fora do ranking e aparece à parte.
    /// </summary>
    private static string MargemProdutos(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        // The defaults are the first day of ctx.Hoje's month and ctx.Hoje itself. aviso is passed
        // unchanged to the result.
        var (de, ate, aviso) = NormalizarPeriodo(e.Data("de"), e.Data("ate"),
            new DateOnly(ctx.Hoje.Year, ctx.Hoje.Month, 1), ctx.Hoje);
        // 15 is the default; 1 and MaxLimite are the bounds handed to Inteiro.
        var limite = e.Inteiro("limite", 15, 1, MaxLimite);
        // A missing or unknown "por" falls to maior_margem. The internal keys are what the result
        // reports back as ordem.
        var ordem = e.Texto("por")?.Trim().ToLowerInvariant() switch
        {
            "menor_margem_pct" => "menor_margem",
            "maior_lucro_bruto" => "maior_lucro",
            _ => "maior_margem",
        };

        // ini is inclusive and fim exclusive in the filter below.
        var (ini, fim) = Utc(de, ate);
        // concluidas stays an unexecuted query, so Count, Sum and the item subquery each run their
        // own database query.
        var concluidas = db.Vendas.AsNoTracking()
            .Where(v => v.Status == StatusVenda.Concluida && v.CriadoEm >= ini && v.CriadoEm < fim);
        var qtdVendas = concluidas.Count();
        // The cast to decimal? makes Sum return null when there are no sales, which becomes 0.
        var descontos = concluidas.Sum(v => (decimal?)v.Desconto) ?? 0m;

        // Por produto, separando os itens com custo gravado na venda dos sem.
        var grupos = db.VendaItens.AsNoTracking()
            .Where(i => concluidas.Any(v => v.Id == i.VendaId))
            .GroupBy(i => new { i.ProdutoId, Historico = i.CustoUnitario != null })
            .Select(g => new
            {
                g.Key.ProdutoId, g.Key.Historico, Linhas = g.Count(), Qtd = g.Sum(i => i.Quantidade),
                Receita = g.Sum(i => i.Total), Custo = g.Sum(i => i.Quantidade * (i.CustoUnitario ?? 0)),
            })
            .ToList();

        // Distinct is needed because one product can appear in two groups, one with recorded cost
        // and one without.
        var ids = grupos.Select(g => g.ProdutoId).Distinct().ToList();
        var cadastro = db.Produtos.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Nome, p.Unidade, p.PrecoCusto })
            .ToDictionary(p => p.Id);
        var nomes = cadastro.ToDictionary(p => p.Key, p => p.Value.Nome);

        // Custo de cada grupo: o gravado, ou quantidade × custo atual; null quando não há nenhum.
        var comCusto = grupos.Select(g => new
        {
            g.ProdutoId, g.Historico, g.Linhas, g.Qtd, g.Receita,
            Cmv = g.Historico ? g.Custo
                : cadastro.TryGetValue(g.ProdutoId, out var p) && p.PrecoCusto > 0 ? g.Qtd * p.PrecoCusto : (decimal?)null,
        }).ToList();

        // A product is left out if any of its groups has no cost. For example, items with a
        // recorded cost plus items without one, while PrecoCusto is 0, exclude the whole product
        // from the ranking.
        var semCusto = comCusto.Where(g => g.Cmv is null).Select(g => g.ProdutoId).Distinct().ToList();
        // The totals still include the excluded products. Their missing cost counts as 0, so their
        // revenue adds fully to lucro.
        var receitaItens = comCusto.Sum(g => g.Receita);
        var cmv = comCusto.Sum(g => g.Cmv ?? 0);
        // Discounts belong to the sale, not the item, so they reduce only the period totals and
        // never a product row.
        var receitaLiquida = receitaItens - descontos;
        var lucro = receitaLiquida - cmv;
        // historico and linhas count item lines with a recorded cost and all item lines, so the
        // result can show how much of the cost was recorded.
        var historico = comCusto.Where(g => g.Historico).Sum(g => g.Linhas);
        var linhas = comCusto.Sum(g => g.Linhas);

        // The second grouping merges each product's recorded-cost and catalog-cost groups into one
        // row.
        var porProduto = comCusto.Where(g => !semCusto.Contains(g.ProdutoId)).GroupBy(g => g.ProdutoId)
            .Select(g =>
            {
                var receita = g.Sum(x => x.Receita);
                var custo = g.Sum(x => x.Cmv ?? 0);
                // A product missing from the catalog is shown as "Produto {id}" with a null unit.
                cadastro.TryGetValue(g.Key, out var p);
                return new
                {
                    produto = p?.Nome ?? $"Produto {g.Key}",
                    unidade = p?.Unidade,
                    quantidade = Q3(g.Sum(x => x.Qtd)),
                    receita = R2(receita),
                    cmv = R2(custo),
                    lucro_bruto = R2(receita - custo),
                    margem_pct = Pct(receita - custo, receita),
                };
            });
        // Null margins always sort last: MaxValue in the ascending order, MinValue in the
        // descending one. Ties fall back to lucro_bruto.
        var produtos = (ordem switch
            {
                "menor_margem" => porProduto.OrderBy(x => x.margem_pct ?? decimal.MaxValue).ThenBy(x => x.lucro_bruto),
                "maior_lucro" => porProduto.OrderByDescending(x => x.lucro_bruto).ThenByDescending(x => x.margem_pct),
                _ => porProduto.OrderByDescending(x => x.margem_pct ?? decimal.MinValue).ThenByDescending(x => x.lucro_bruto),
            })
            .Take(limite).ToList();

        // produtos.Count is the number of rows actually returned after Take, not the number of
        // products found.
        return Limitar(ResultadoLucratividade(nomes, de, ate, aviso, qtdVendas, receitaItens, descontos, receitaLiquida,
            cmv, lucro, historico, linhas, semCusto, ordem, produtos), produtos.Count);
    }
}
