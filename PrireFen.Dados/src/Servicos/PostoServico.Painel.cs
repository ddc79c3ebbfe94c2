/*
 * Builds the fuel station dashboard and the volumetric control (LMC) views from the database, with
 * each public method opening its own short-lived context. Painel and ResumoPainel total today's
 * fuelings, all pending fuelings from any date and the tank levels returned by Niveis. Calibration
 * fuelings (Afericao) are counted separately and left out of volume and value totals. The LMC
 * tolerance is stored in configuration as an invariant-culture string, written by SalvarTolerancia
 * and read back by Tolerancia on every Lmc call.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Operação do posto: painel vivo e controle volumétrico (LMC).
public partial class PostoServico
{
    // ===================== Painel =====================
    public PainelPosto Painel()
    {
        using var b = Banco.Criar();
        // Only active nozzles whose tank is also active get cards; tank and product are loaded
        // eagerly because the product grouping below reads them.
        var bicos = b.Bicos.AsNoTracking().Include(x => x.Tanque).ThenInclude(t => t.Produto)
            .Where(x => x.Ativo && x.Tanque.Ativo).OrderBy(x => x.Numero).ToList();

        var (ini, fim) = Periodo.EmUtc(DateTime.Today, DateTime.Today);
        var hoje = b.Abastecimentos.AsNoTracking().Where(a => a.CriadoEm >= ini && a.CriadoEm < fim && a.Status != StatusAbastecimento.Cancelado)
            .Select(a => new { a.BicoId, a.Status, a.Litros, a.Total }).ToList();

        // Pending fuelings have no date filter, so one left pending from a previous day still
        // counts on today's cards and totals.
        var pend = b.Abastecimentos.AsNoTracking().Where(a => a.Status == StatusAbastecimento.Pendente).GroupBy(a => a.BicoId)
            .Select(g => new { BicoId = g.Key, Qtd = g.Count(), Valor = g.Sum(a => a.Total) }).ToDictionary(x => x.BicoId, x => x);

        // The highest Id per nozzle stands for its latest non-cancelled fueling over all history;
        // the ids are fetched first and the full rows are then assembled by Montar.
        var ultimosIds = b.Abastecimentos.Where(a => a.Status != StatusAbastecimento.Cancelado)
            .GroupBy(a => a.BicoId).Select(g => g.Max(a => a.Id)).ToList();
        var ultimos = Montar(b, b.Abastecimentos.AsNoTracking().Where(a => ultimosIds.Contains(a.Id))).ToDictionary(a => a.BicoId);

        var cards = bicos.Select(b2 =>
        {
            // hoje already excludes cancelled rows, so this filter only drops calibrations.
            var h = hoje.Where(x => x.BicoId == b2.Id && x.Status != StatusAbastecimento.Afericao).ToList();
            pend.TryGetValue(b2.Id, out var p);
            return new BicoPainel(b2, ultimos.GetValueOrDefault(b2.Id), p?.Qtd ?? 0, p?.Valor ?? 0, h.Sum(x => x.Litros), h.Sum(x => x.Total));
        }).ToList();

        // Nozzles are grouped by their tank's product, so two tanks holding the same fuel sum into
        // one row.
        var combustivel = bicos.GroupBy(b => b.Tanque.ProdutoId).Select(g =>
        {
            var ids = g.Select(b => b.Id).ToHashSet();
            var h = hoje.Where(x => ids.Contains(x.BicoId) && x.Status != StatusAbastecimento.Afericao).ToList();
            var pr = g.First().Tanque.Produto;
            return new CombustivelDia(pr.Id, pr.Nome, pr.Unidade, h.Sum(x => x.Litros), h.Sum(x => x.Total), h.Count, pr.PrecoVenda, pr.EstoqueAtual);
        }).OrderBy(c => c.Nome).ToList();

        var niveis = Niveis(b);
        var semAfericao = hoje.Where(h => h.Status != StatusAbastecimento.Afericao).ToList();
        return new PainelPosto(cards, niveis, combustivel, semAfericao.Sum(x => x.Litros), semAfericao.Sum(x => x.Total), pend.Values.Sum(x => x.Qtd), pend.Values.Sum(x => x.Valor), niveis.Count(n => n.Baixo), hoje.Count(h => h.Status == StatusAbastecimento.Afericao));
    }

    // Cabeçalho do dashboard: volume e valor de hoje, pendentes em memória e alertas de combustível em baixo.
    public static (decimal LitrosHoje, decimal ValorHoje, int PendentesMemoria, int Alertas) ResumoPainel()
    {
        using var b = Banco.Criar();
        var (ini, fim) = Periodo.EmUtc(DateTime.Today, DateTime.Today);
        // Unlike Painel, only Finalizado and Pendente count here. Grouping by a constant yields a
        // single aggregate row; with no fuelings today there is no row, FirstOrDefault gives null
        // and both totals fall back to 0.
        var hoje = b.Abastecimentos.AsNoTracking().Where(a => a.CriadoEm >= ini && a.CriadoEm < fim && (a.Status == StatusAbastecimento.Finalizado || a.Status == StatusAbastecimento.Pendente))
            .GroupBy(_ => 1).Select(g => new { Litros = g.Sum(a => a.Litros), Valor = g.Sum(a => a.Total) }).FirstOrDefault();
        var pend = b.Abastecimentos.Count(a => a.Status == StatusAbastecimento.Pendente);
        var alertas = Niveis(b).Count(n => n.Baixo);
        return (hoje?.Litros ?? 0, hoje?.Valor ?? 0, pend, alertas);
    }

    // ===================== Tolerância do LMC =====================
    public decimal Tolerancia()
    {
        try
        {
            // Accepts only values from 0 to 10 written with a dot as decimal separator; an absent,
            // unparsable or out-of-range value, or any exception while reading, yields
            // ToleranciaPadrao.
            return decimal.TryParse(new ConfiguracaoServico().Obter(ChaveTolerancia), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var t) && t >= 0m && t <= 10m ? t : ToleranciaPadrao;
        }
        catch
        {
            return ToleranciaPadrao;
        }
    }

    public void SalvarTolerancia(decimal percentual, int usuarioId)
    {
        if (percentual < 0m || percentual > 10m)
            throw new RegraNegocioException("Tolerância deve ficar entre 0% e 10%.");
        // The admin check runs on its own context, which is disposed before the setting is saved.
        using (var b = Banco.Criar()) ExigirAdmin(b, usuarioId, "Somente administradores podem alterar a tolerância do LMC.");
        // Rounded to three places and written in invariant culture so Tolerancia can parse it
        // back, e.g. 0.12345 is stored as "0.123".
        new ConfiguracaoServico().Salvar(new Dictionary<string, string> { [ChaveTolerancia] = Math.Round(percentual, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) }, usuarioId);
    }

    // ===================== Controle Volumétrico (LMC) =====================
    public List<Produto> ProdutosComTanque()
    {
        using var b = Banco.Criar();
        // ids stays a query, so the filter runs in the database as a subquery; products of
        // inactive tanks are included too.
        var ids = b.Tanques.Select(t => t.ProdutoId).Distinct();
        return b.Produtos.AsNoTracking().Where(p => ids.Contains(p.Id)).OrderBy(p => p.Nome).ToList();
    }

    public LmcPagina Lmc(int produtoId, DateOnly data)
    {
        using var b = Banco.Criar();
        // The tolerance is read from configuration again on each call.
        return CalcularLmc(b, produtoId, data, Tolerancia(), false);
    }
}
