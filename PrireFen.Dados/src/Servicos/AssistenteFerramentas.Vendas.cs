/*
 * Builds a compact sales summary over a date range. Sales in the range are filtered by UTC
 * timestamps and grouped in the database by UTC day and hour. Each bucket is then shifted to local
 * time to build the series, the weekday breakdown and the hour breakdown. Cancelled sales, and an
 * earlier period of the same length, are queried separately for comparison.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Ferramentas de consulta do assistente de IA — somente leitura. Retorno compacto (JSON) para nao estourar o contexto do modelo local.</summary>
public static partial class AssistenteFerramentas
{
    private static string VendasResumo(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        // With no dates given, the range defaults to the last seven days ending today.
        var (de, ate, aviso) = NormalizarPeriodo(e.Data("de"), e.Data("ate"), ctx.Hoje.AddDays(-6), ctx.Hoje);
        var (ini, fim) = Utc(de, ate);
        var vendas = db.Vendas.AsNoTracking().Where(v => v.CriadoEm >= ini && v.CriadoEm < fim);
        var todas = vendas.Where(v => v.Status == StatusVenda.Concluida);
        // Grouping by hour, not day, lets each bucket be moved to local time later without
        // splitting a local day wrongly.
        var linhas = todas.GroupBy(v => new { Dia = v.CriadoEm.Date, v.CriadoEm.Hour }).Select(g => new { g.Key.Dia, g.Key.Hour, Qtd = g.Count(), Total = g.Sum(v => v.Total), Desconto = g.Sum(v => v.Desconto) }).ToList();
        // GroupBy on a constant aggregates in one query; with no cancelled sales this yields null,
        // covered by the ?? 0 below.
        var canc = vendas.Where(v => v.Status == StatusVenda.Cancelada).GroupBy(_ => 1).Select(g => new { Qtd = g.Count(), Total = g.Sum(v => v.Total) }).FirstOrDefault();
        var formas = PorForma(db, todas);
        var dias = ate.DayNumber - de.DayNumber + 1;
        // Previous period of equal length ends the day before; e.g. de = 10th, 7 days gives 3rd to
        // 9th.
        var antDe = de.AddDays(-dias); var antAte = de.AddDays(-1);
        var (ai, af) = Utc(antDe, antAte);
        var ant = db.Vendas.AsNoTracking().Where(v => v.CriadoEm >= ai && v.CriadoEm < af && v.Status == StatusVenda.Concluida).GroupBy(_ => 1).Select(g => new { Qtd = g.Count(), Total = g.Sum(v => v.Total) }).FirstOrDefault();
        var faturamento = linhas.Sum(l => l.Total);
        var qtd = linhas.Sum(l => l.Qtd);
        var localizado = linhas.Select(l => (loc: DateTime.SpecifyKind(l.Dia.AddHours(l.Hour), DateTimeKind.Utc).ToLocalTime(), l.Total, l.Qtd)).ToList();
        // Ranges longer than 62 days switch the series to monthly totals.
        var porMes = dias > 62;
        var serie = porMes ? localizado.GroupBy(l => l.loc.ToString("yyyy-MM", CultureInfo.InvariantCulture)).OrderBy(g => g.Key).Select(g => (object)new { mes = g.Key, vendas = g.Sum(x => x.Qtd), total = R2(g.Sum(x => x.Total)) }).ToList()
            : Enumerable.Range(0, dias).Select(i => de.AddDays(i)).GroupJoin(localizado, d => d, l => DateOnly.FromDateTime(l.loc), (d, ls) => (object)new { data = Iso(d), dia = DiasSemana[(int)d.DayOfWeek], vendas = ls.Sum(x => x.Qtd), total = R2(ls.Sum(x => x.Total)) }).ToList();
        var porDiaSemana = localizado.GroupBy(l => (int)l.loc.DayOfWeek).OrderBy(g => g.Key).Select(g => new { dia = DiasSemana[g.Key], vendas = g.Sum(x => x.Qtd), total = R2(g.Sum(x => x.Total)) }).ToList();
        var porHora = localizado.GroupBy(l => l.loc.Hour).OrderBy(g => g.Key).Select(g => new { hora = $"{g.Key:00}h", vendas = g.Sum(x => x.Qtd), total = R2(g.Sum(x => x.Total)) }).ToList();
        // The ticket average is 0 when there are no sales, avoiding division by zero.
        return Limitar(n => new { periodo = (object)new { inicio = Iso(de), fim = Iso(ate), aviso }, kpis = new { faturamento = R2(faturamento), vendas = qtd, ticketMedio = qtd > 0 ? R2(faturamento / qtd) : 0m, porDiaMedio = R2(faturamento / dias), descontos = R2(linhas.Sum(l => l.Desconto)), canceladas = new { qtd = canc?.Qtd ?? 0, total = R2(canc?.Total ?? 0) } }, compararPeriodoAnterior = new { inicio = Iso(antDe), fim = Iso(antAte), faturamento = R2(ant?.Total ?? 0), vendas = ant?.Qtd ?? 0, variacao = Var(faturamento, ant?.Total) }, porFormaPagamento = formas, serie, melhorDia = porDiaSemana.OrderByDescending(x => x.total).FirstOrDefault(), porDiaSemana, porHora, observacao = porMes ? "Periodo longo: a serie mostra agregacao mensal (o ticket medio por mes nao faz sentido aqui — use o global)." : "Serie diaria agregada." }, serie.Count);
    }
}
