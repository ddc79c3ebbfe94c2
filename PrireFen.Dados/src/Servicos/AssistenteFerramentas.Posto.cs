/*
 * Builds the assistant's daily fuel-station summary: the chosen day's fills (default ctx.Hoje)
 * with sales per fuel, all pending-charge fills regardless of date, tank levels with each tank's
 * latest measurement, and stock per product. Every query is materialized into memory first. A
 * local builder then shapes the response with its two lists cut to n items, and Limitar receives
 * that builder.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Ferramentas de leitura para o assistente. Cada método recebe o Entrada (do ToolCall) e o AppDbContext.
/// </summary>
public static partial class AssistenteFerramentas
{
    private static string PostoResumo(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        // The range from Utc is compared with >= ini and < fim, so the end bound is excluded.
        var data = e.Data("data") ?? ctx.Hoje; var (ini, fim) = Utc(data, data);
        // Fills without a nozzle, tank or product are still counted, under fuel "?" and nozzle 0.
        var doDia = db.Abastecimentos.AsNoTracking().Where(a => a.CriadoEm >= ini && a.CriadoEm < fim)
            .Select(a => new { a.Status, a.Litros, a.Total, Combustivel = a.Bico != null && a.Bico.Tanque != null && a.Bico.Tanque.Produto != null ? a.Bico.Tanque.Produto.Nome : "?", Bico = a.Bico != null ? a.Bico.Numero : 0 }).ToList();
        // The constant key folds every pending fill into a single group. With none pending,
        // FirstOrDefault gives null, and the summary then reports 0, 0.00 and no oldest date.
        var pendentesGeral = db.Abastecimentos.AsNoTracking().Where(a => a.Status == StatusAbastecimento.Pendente)
            .GroupBy(_ => 1).Select(g => new { Qtd = g.Count(), Total = g.Sum(a => a.Total), Mais = g.Min(a => a.CriadoEm) }).FirstOrDefault();
        // Only the first 30 levels are read, so any further tanks appear neither in tanques nor in
        // the stock totals.
        var niveis = new PostoServico().Niveis().Take(30).ToList();
        var idsTanques = niveis.Select(n => n.Tanque.Id).ToList();
        // Keeps each tank's newest measurement by Data, with ties going to the higher Id. Tanks
        // with no measurement later show "—".
        var medicoes = db.MedicoesTanque.AsNoTracking().Where(m => idsTanques.Contains(m.TanqueId)).GroupBy(m => m.TanqueId)
            .Select(g => g.OrderByDescending(m => m.Data).ThenByDescending(m => m.Id).Select(m => new { m.TanqueId, m.Data, m.Volume }).First()).ToList()
            .ToDictionary(m => m.TanqueId);
        // Fills in other statuses still count in abastecimentos_no_dia but add no litres or value.
        var vendidos = doDia.Where(a => a.Status is StatusAbastecimento.Pendente or StatusAbastecimento.Finalizado).ToList();
        // Average price is total over litres, rounded to 3 places; for example 150.00 over 25 L
        // gives 6.000. A zero-litre group gets 0 instead of dividing by zero.
        var porCombustivel = vendidos.GroupBy(a => a.Combustivel).OrderByDescending(g => g.Sum(a => a.Litros))
            .Select(g => new { combustivel = g.Key, abastecimentos = g.Count(), litros = Q3(g.Sum(a => a.Litros)), total = R2(g.Sum(a => a.Total)), preco_medio_litro = g.Sum(a => a.Litros) > 0 ? Math.Round(g.Sum(a => a.Total) / g.Sum(a => a.Litros), 3) : 0m })
            .ToList();
        var tq = niveis.Select(n => new
            {
                tanque = n.Tanque.Numero,
                combustivel = n.Tanque.Produto != null ? n.Tanque.Produto.Nome : "Sem produto",
                capacidade_litros = Q3(n.Tanque.Capacidade),
                litros = Q3(n.Litros),
                percentual = Q3(n.Percentual),
                eletrico = n.Tanque.Eletrico,
                sem_leitura = n.SemLeitura,
                ultima_medicao = medicoes.TryGetValue(n.Tanque.Id, out var ms) ? ms.Data.ToString("yyyy-MM-dd") : "—",
                leitura_direta = n.Direta != null ? new { circuito = n.Direta.Circuito, litros = Q3(n.Direta.Volume) } : null
            }).ToList();
        // Tanks without a product are skipped. The product stock comes from the group's first tank
        // because every tank in the group shares ProdutoId.
        var estoquePorCombustivel = niveis.Where(n => n.Tanque.Produto != null).GroupBy(n => n.Tanque.ProdutoId)
            .Select(g => new { combustivel = g.First().Tanque.Produto!.Nome, tanques = g.Count(), capacidade_total_litros = Q3(g.Sum(n => n.Tanque.Capacidade)), estoque_do_produto_no_sistema_litros = Q3(g.First().Tanque.Produto!.EstoqueAtual) })
            .ToList();
        // O resumo com as listas cortadas em n (o Limitar reduz n até caber).
        object MontarResumo(int n)
        {
            // Cortar sets this flag through ref when it cuts a list, which makes lista_truncada
            // true; otherwise it stays null.
            var truncada = false;
            return new
            {
                data = Iso(data),
                abastecimentos_no_dia = doDia.Count,
                litros_vendidos = Q3(vendidos.Sum(a => a.Litros)),
                valor_vendido = R2(vendidos.Sum(a => a.Total)),
                por_combustivel = Cortar(porCombustivel, n, ref truncada),
                pendentes_de_cobranca = new
                {
                    abastecimentos = pendentesGeral?.Qtd ?? 0,
                    total = R2(pendentesGeral?.Total ?? 0m),
                    mais_antigo = pendentesGeral == null ? null : Iso(DiaLocal(pendentesGeral.Mais))
                },
                tanques = Cortar(tq, n, ref truncada),
                estoque_por_combustivel = estoquePorCombustivel,
                lista_truncada = truncada ? true : (bool?)null,
                observacao = doDia.Count == 0 && tq.Count == 0 ? "Sem tanques cadastrados nem abastecimentos (o módulo Posto pode não estar em uso)." : null
            };
        }
        // The starting n is the larger list's length, so the first attempt cuts nothing.
        return Limitar(MontarResumo, (Math.Max(porCombustivel.Count, tq.Count)));
    }
}
