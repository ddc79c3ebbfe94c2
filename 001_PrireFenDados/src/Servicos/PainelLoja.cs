using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static partial class PainelLoja
{
    public static ResumoLoja Ler(JanelaLoja janela, int usuarioId) =>
        Ler(janela, usuarioId, DateTime.Now);

    static DateTime Menor(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// Always treats the input as local time, even if its Kind is Utc, before converting to UTC.
    /// </summary>
    static DateTime Utc(DateTime local) =>
        DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    /// <summary>Vendas concluídas no intervalo, descontadas as devoluções feitas no mesmo
    /// intervalo.</summary>
    internal static (decimal Total, int Qtd) Vendido(AppDbContext db, DateTime ini, DateTime fim)
    {
        var (iu, fu) = (Utc(ini), Utc(fim));
        // GroupBy(_ => 1) gets the sum and count in one query. With no rows it returns null.
        var bruto = db.Vendas.AsNoTracking()
            .Where(x => x.Status == StatusVenda.Concluida && x.CriadoEm >= iu && x.CriadoEm < fu)
            .GroupBy(_ => 1).Select(g => new { Total = g.Sum(x => x.Total), Qtd = g.Count() })
            .FirstOrDefault();
        // The cast to decimal? makes an empty sum return null instead of throwing, so it becomes
        // 0.
        var devolvido = db.Devolucoes.AsNoTracking()
            .Where(d => d.CriadoEm >= iu && d.CriadoEm < fu)
            .Sum(d => (decimal?)d.Valor) ?? 0m;
        // The total can be negative when returns in the window exceed sales.
        return ((bruto?.Total ?? 0) - devolvido, bruto?.Qtd ?? 0);
    }

    static List<PontoGrafico> Ultimos14Dias(AppDbContext db, DateTime hoje)
    {
        // The window runs from 13 days before hoje up to the start of tomorrow, which gives 14
        // local days.
        var ini = Utc(hoje.AddDays(-13));
        var fim = Utc(hoje.AddDays(1));
        var bruto = db.Vendas.AsNoTracking()
            .Where(v => v.Status == StatusVenda.Concluida && v.CriadoEm >= ini && v.CriadoEm < fim)
            .GroupBy(v => new { v.CriadoEm.Date, v.CriadoEm.Hour })
            .Select(g => new { g.Key.Date, g.Key.Hour, Total = g.Sum(v => v.Total) })
            .ToList();
        // O banco agrupa por hora em UTC; a passagem para o dia LOCAL é feita em memória,
        // senão uma venda da noite cai no dia seguinte do gráfico.
        var totais = bruto
            .GroupBy(x => DateTime.SpecifyKind(x.Date.AddHours(x.Hour), DateTimeKind.Utc).ToLocalTime().Date)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Total));
        // hoje must be at midnight, because the keys in totais are local dates and a time of day
        // would miss every lookup.
        return Enumerable.Range(0, 14)
            .Select(i => hoje.AddDays(-13 + i))
            .Select(d => new PontoGrafico(d.ToString("dd/MM"), totais.GetValueOrDefault(d))).ToList();
    }

    /// <summary>Até 100 vendas do dia feitas pelo usuário, mais recentes primeiro. Só
    /// leitura.</summary>
    public static IReadOnlyList<Venda> VendasDeHoje(int usuarioId, DateTime? agora = null)
    {
        var dia = (agora ?? DateTime.Now).Date;
        var (iu, fu) = (Utc(dia), Utc(dia.AddDays(1)));
        using var db = Banco.Criar();
        return db.Vendas.AsNoTracking()
            .Where(v => v.UsuarioId == usuarioId && v.CriadoEm >= iu && v.CriadoEm < fu)
            .OrderByDescending(v => v.Id).Take(100).ToList();
    }
}
