using System;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Ferramentas (function calling) que o assistente pode executar antes de responder. Cada uma
/// roda o que já existe no sistema, com o período normalizado (vendas em <c>TIMESTAMP</c> UTC,
/// filtradas por range <c>[de 00:00, proximo 00:00)</c>) e limites claros.
/// </summary>
public static partial class AssistenteFerramentas
{
    // ---------------------------------------------------------------------
    // Ferramenta: produtos mais vendidos
    // ---------------------------------------------------------------------
    private static string ProdutosMaisVendidos(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        // The default window runs from 29 days before today through today, which is 30 calendar
        // days when both ends are counted.
        var (de, ate, aviso) = NormalizarPeriodo(e.Data("de"), e.Data("ate"),
            padraoDe: ctx.Hoje.AddDays(-29), padraoAte: ctx.Hoje);
        var limite = e.Inteiro("limite", padrao: 10, min: 1, max: MaxLimite);
        // Only "quantidade" switches the ranking. A missing, null or any other value falls back to
        // revenue.
        var porQuantidade = string.Equals(e.Texto("por")?.Trim(), "quantidade", StringComparison.OrdinalIgnoreCase);

        var (ini, fim) = Utc(de, ate);

        // Itens de vendas concluídas (o padrão do dashboard) dentro do período.
        var itensBase = db.VendaItens.AsNoTracking()
            .Where(i => i.Venda.Status == StatusVenda.Concluida && i.Venda.CriadoEm >= ini && i.Venda.CriadoEm < fim);

        // Agrupa por produto e soma quantidade, faturamento e nº de linhas de venda.
        var agrupado = itensBase
            .GroupBy(i => i.ProdutoId)
            .Select(g => new
            {
                ProdutoId = g.Key,
                Qtd = g.Sum(i => i.Quantidade),
                Total = g.Sum(i => i.Total),
                Vendas = g.Count()
            });

        // The other measure breaks ties, so products equal on the main criterion get a stable
        // order.
        var ranked = porQuantidade
            ? agrupado.OrderByDescending(g => g.Qtd).ThenByDescending(g => g.Total)
            : agrupado.OrderByDescending(g => g.Total).ThenByDescending(g => g.Qtd);

        // Take runs before ToList, so the database ranks the rows and returns only limite of them.
        var top = ranked.Take(limite).ToList();

        // Enriquece com nome/unidade/código do produto.
        var ids = top.Select(t => t.ProdutoId).ToList();
        var prods = db.Produtos.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Codigo, p.Nome, p.Unidade, Categoria = p.Categoria != null ? p.Categoria.Nome : null })
            .ToDictionary(p => p.Id);

        // This sums every item in the period, not just the top rows, so participacao_pct is each
        // product's share of all sales. The nullable cast makes an empty period give 0.
        var totalGeral = itensBase.Sum(i => (decimal?)i.Total) ?? 0m;
        // This counts every product sold in the period, not only the ranked ones.
        var produtosDistintos = agrupado.Count();
        var itens = top.Select((t, i) =>
        {
            // If the product row is gone, p stays null and the name falls back to its id.
            prods.TryGetValue(t.ProdutoId, out var p);
            return new
            {
                posicao = i + 1,
                codigo = p?.Codigo,
                produto = p?.Nome ?? $"Produto {t.ProdutoId}",
                unidade = p?.Unidade,
                categoria = p?.Categoria,
                quantidade = Q3(t.Qtd),
                faturamento = R2(t.Total),
                participacao_pct = Pct(t.Total, totalGeral),
                linhas_de_venda = t.Vendas
            };
        }).ToList();

        return Limitar(n =>
        {
            var cortou = false;
            return new
            {
                periodo = new { de = Iso(de), ate = Iso(ate) },
                aviso,
                criterio = porQuantidade ? "quantidade" : "faturamento",
                faturamento_total_itens = R2(totalGeral),
                produtos_distintos_vendidos = produtosDistintos,
                ranking = Cortar(itens, n, ref cortou),
                lista_truncada = cortou ? true : (bool?)null,
                observacao = itens.Count == 0 ? "Nenhum produto vendido no período." : null
            };
        }, itens.Count);
    }
}
