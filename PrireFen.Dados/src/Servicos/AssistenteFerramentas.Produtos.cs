/*
 * Implements two assistant tools over the product catalogue: a low-stock report and a text search.
 * Each tool runs a filtered no-tracking query and counts all matches before taking the first
 * limite rows. It then maps those rows to snake_case fields with rounded quantities and prices,
 * and passes a builder to Limitar with the item count. The low-stock report also queries 30-day
 * sales for only the listed products to estimate days of cover.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static partial class AssistenteFerramentas
{
    private static string EstoqueBaixo(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        var limite = e.Inteiro("limite", 30, 1, MaxLimite);
        // estoque é global (não é por filial nesta base) — o escopo da
        // ferramenta é só "estoque atual ≤ mínimo cadastrado".
        var baseQ = db.Produtos.AsNoTracking()
            .Where(p => p.Ativo && p.EstoqueAtual <= p.EstoqueMinimo && (p.EstoqueMinimo > 0 || p.EstoqueAtual <= 0));
        // Both counts run on the full filtered query before Take, so total and zerados describe
        // every matching product, not only the returned page.
        var total = baseQ.Count();
        var zerados = baseQ.Count(p => p.EstoqueAtual <= 0);
        var lista = baseQ
            // mais distante do mínimo primeiro: menor proporção estoque/mínimo (mínimo>0)
            .OrderBy(p => p.EstoqueMinimo > 0 ? p.EstoqueAtual / p.EstoqueMinimo : 0m)
            .ThenBy(p => p.Nome)
            .Take(limite)
            .Select(p => new {
                id = p.Id, codigo = p.Codigo, nome = p.Nome, unidade = p.Unidade,
                estoqueAtual = p.EstoqueAtual, estoqueMinimo = p.EstoqueMinimo,
                categoria = p.Categoria != null ? p.Categoria.Nome : null
            })
            .ToList();

        // giro teórico: qtd vendida (finalizada) nos últimos 30 dias / 30
        var (ini, fim) = Utc(ctx.Hoje.AddDays(-29), ctx.Hoje);
        // Sales are looked up only for the listed ids, so this second query stays bounded by
        // limite.
        var ids = lista.Select(p => p.id).ToList();
        var giro = db.VendaItens.AsNoTracking()
            .Where(i => ids.Contains(i.ProdutoId) && i.Venda.Status == StatusVenda.Concluida
                        && i.Venda.CriadoEm >= ini && i.Venda.CriadoEm < fim)
            .GroupBy(i => i.ProdutoId)
            .Select(g => new { g.Key, qtd = g.Sum(i => i.Quantidade) })
            .ToDictionary(x => x.Key, x => x.qtd);

        var itens = lista.Select(p =>
        {
            var q = giro.GetValueOrDefault(p.id);
            var diario = q / 30m;
            // Example: 45 sold in the window gives 1.5 per day, so 6 in stock lasts 4.0 days.
            // Negative stock counts as 0, and no sales leaves coverage null instead of dividing by
            // zero.
            decimal? diasDisponiveis = diario > 0 ? Math.Round(decimal.Max(0, p.estoqueAtual) / diario, 1) : null;
            return new {
                codigo = p.codigo, produto = p.nome, unidade = p.unidade, categoria = p.categoria,
                estoque = Q3(p.estoqueAtual), minimo = Q3(p.estoqueMinimo),
                falta_para_minimo = Q3(decimal.Max(0, p.estoqueMinimo - p.estoqueAtual)),
                vendido_30_dias = Q3(q), media_diaria = Q3(diario),
                dias_de_cobertura = diasDisponiveis
            };
        }).ToList();

        return Limitar(n =>
        {
            // total exceeds lista.Count when Take dropped rows. Cortar can also set the flag
            // through ref when it trims the list further to n items.
            var truncada = total > lista.Count;
            return new {
                data = Iso(ctx.Hoje),
                criterio = "estoque atual menor ou igual ao estoque mínimo cadastrado (ou zerado)",
                total_produtos = total,
                zerados = zerados,
                produtos = Cortar(itens, n, ref truncada),
                lista_truncada = truncada ? true : (bool?)null,
                observacao = total == 0 ? "Nenhum produto ativo abaixo do estoque mínimo." : null as string
            };
        }, itens.Count);
    }

    private static string ProdutosBuscar(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        var texto = (e.Texto("busca") ?? "").Trim();
        // The text is cut to 60 characters after trimming, and only then must it have at least 2.
        if (texto.Length > 60) texto = texto[..60];
        if (texto.Length < 2)
            return Erro("Informe ao menos 2 caracteres para buscar o produto.");
        var limite = e.Inteiro("limite", 10, 1, MaxLimite);
        // Backslash is escaped first so the escapes added for % and _ are not doubled; "a_b"
        // becomes "%a\_b%". That pattern is matched literally by the case-insensitive ILike on
        // name or code, while the barcode needs an exact match.
        var padrao = "%" + texto.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

        var baseQ = db.Produtos.AsNoTracking()
            .Where(p => EF.Functions.ILike(p.Nome, padrao) || EF.Functions.ILike(p.Codigo, padrao) || p.CodigoBarras == texto);
        var total = baseQ.Count();
        // Ordering by Ativo descending lists active products before inactive ones, then by name.
        var lista = baseQ.OrderByDescending(p => p.Ativo).ThenBy(p => p.Nome).Take(limite)
            .Select(p => new {
                codigo = p.Codigo, codigoBarras = p.CodigoBarras, nome = p.Nome, unidade = p.Unidade,
                precoVenda = p.PrecoVenda, precoCusto = p.PrecoCusto,
                estoqueAtual = p.EstoqueAtual, estoqueMinimo = p.EstoqueMinimo,
                ativo = p.Ativo, categoria = p.Categoria != null ? p.Categoria.Nome : null
            })
            .ToList();
        var itens = lista.Select(p => {
            decimal? custo = null, margemSobreCusto = null;
            // Cost and markup stay null without cost permission; custo carries the rounded cost
            // price.
            if (ctx.PodeVerCustos)
            {
                custo = R2(p.precoCusto);
                // Markup is measured over cost: sale 15 and cost 10 give 50.0. A zero or negative
                // cost leaves it null.
                if (p.precoCusto > 0) margemSobreCusto = Math.Round((p.precoVenda - p.precoCusto) / p.precoCusto * 100, 1);
            }
            return new {
                codigo = p.codigo, codigo_barras = p.codigoBarras, produto = p.nome, unidade = p.unidade, categoria = p.categoria,
                preco_venda = R2(p.precoVenda), preco_custo = custo, margem_sobre_custo_pct = margemSobreCusto,
                estoque = Q3(p.estoqueAtual), minimo = Q3(p.estoqueMinimo),
                ativo = p.ativo
            };
        }).ToList();

        return Limitar(n =>
        {
            var truncada = total > lista.Count;
            return new {
                busca = texto,
                encontrados = total,
                produtos = Cortar(itens, n, ref truncada),
                lista_truncada = truncada ? true : (bool?)null,
                observacao = total == 0 ? "Nenhum produto encontrado com esse texto." : null as string
            };
        }, itens.Count);
    }
}
