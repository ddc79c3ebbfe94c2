/*
 * Two read-only assistant tools build their answers from database queries and hand them to
 * Limitar. ValidadeProxima lists active, in-stock lots whose expiry falls within a window starting
 * at ctx.Hoje, counts the expired ones and, when permitted, totals their cost. PedidosAbertos
 * lists orders that are neither finalized nor cancelled, oldest first. Each one passes Limitar a
 * builder that rebuilds the payload for a given item count n, along with the full item count.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos
{
    public static partial class AssistenteFerramentas
    {
        private static string ValidadeProxima(
            AppDbContext db, Entrada e, ContextoFerramenta ctx)
        {
            int dias   = e.Inteiro("dias_a_frente", 30, 1, 365);
            int limite = e.Inteiro("limite", 30, 1, MaxLimite);
            // The window is inclusive: with dias 30, a lot whose Validade is exactly Hoje plus 30
            // days is still listed.
            var limiteData = ctx.Hoje.AddDays(dias);
            var hoje       = ctx.Hoje;
            var ativos = db.Lotes.AsNoTracking()
                .Where(l => l.Ativo && l.Quantidade > 0
                         && l.Validade != null && l.Validade <= limiteData);
            // Both counts run over the whole filtered query, not the limited list, so existentes
            // and vencidos can exceed the number of itens returned.
            int total    = ativos.Count();
            // The comparison is strict, so a lot expiring today counts as próximo and not as
            // vencido.
            int vencidos = ativos.Count(l => l.Validade! < hoje);
            var lista = ativos
                .OrderBy(l => l.Validade).ThenBy(l => l.Id)
                .Take(limite)
                .Select(l => new {
                    numero     = l.Numero,
                    validade   = l.Validade,
                    quantidade = l.Quantidade,
                    produto    = l.Produto != null ? l.Produto.Nome : null,
                    unidade    = l.Produto != null ? l.Produto.Unidade : null,
                    custo      = l.Produto != null ? l.Produto.PrecoCusto : 0,
                    preco      = l.Produto != null ? l.Produto.PrecoVenda : 0
                }).ToList();
            // Cost is summed over every matching lot, with lots that have no product adding 0, and
            // stays null for callers who cannot see costs.
            decimal? valorCusto = ctx.PodeVerCustos
                ? ativos.Sum(l => l.Quantidade * (l.Produto != null
                    ? l.Produto.PrecoCusto : 0))
                : null;
            var itens = lista.Select(x => new {
                f_validade   = FormatarData(x.validade),
                f_estado      = x.validade == null ? "sem_validade"
                              : x.validade < hoje ? "vencido" : "próximo",
                f_quantidade = Fmt(x.quantidade),
                estado       = x.validade == null ? "sem_validade"
                              : x.validade < hoje ? "vencido" : "próximo",
                numero = x.numero,
                produto    = x.produto ?? "—",
                unidade    = x.unidade ?? "—",
                custo  = ctx.PodeVerCustos ? x.custo : (decimal?)null,
                preco = x.preco
            }).ToList();
            return Limitar(n => new { existentes = total, vencidos, valor_custo = valorCusto, itens = itens.Take(n) }, itens.Count);
        }


        private static string PedidosAbertos(AppDbContext db, Entrada e, ContextoFerramenta ctx)
        {
            int limite = e.Inteiro("limite", 20, 1, MaxLimite);
            var abertos = db.Pedidos.AsNoTracking()
                .Include(p => p.Itens)
                .Where(p => p.Status != StatusPedido.Finalizado
                         && p.Status != StatusPedido.Cancelado)
                .OrderBy(p => p.CriadoEm)
                .Take(2000)
                .ToList();
            var agora = DateTime.UtcNow;
            var lista = abertos.Take(limite).Select(p => new {
                numero            = $"#{p.Id:000000}",
                cliente           = p.ClienteNome,
                mesa              = p.Identificador,
                status            = p.Status.ToString(),
                dias_pendente     = (int)(agora - p.CriadoEm).TotalDays,
                tempo_pendente    = p.TempoPendente(),
                quantidade_itens  = p.QuantidadeTotal(),
                valor_total       = p.Total,
                eta_ready         = p.PrevisaoEm == null ? null
                               : FormatarDataHora(p.PrevisaoEm.Value.ToUniversalTime())
            }).ToList();
            return Limitar(n => new { total = abertos.Count, itens = lista.Take(n) }, lista.Count);
        }
    }
}
