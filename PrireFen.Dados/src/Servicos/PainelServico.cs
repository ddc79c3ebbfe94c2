/*
 * Builds a dashboard summary of stock and sales from the database. The public Resumo hands the
 * private static overload to LeituraLimitada.Executar with the PainelSegundos limit, and that
 * overload takes an AppDbContext. It runs each count, sum and list as its own query. The file also
 * declares a record for grid items that carry pump, litres, price per litre and total.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Resumo para o painel inicial.</summary>
public record ResumoPainel(
    int ProdutosAtivos, int Categorias, int ItensEstoqueBaixo,
    decimal ValorEstoqueCusto, decimal ValorEstoqueVenda, int MovimentosHoje,
    List<Produto> EstoqueBaixo, List<MovimentoEstoque> UltimosMovimentos,
    int VendasHoje = 0, decimal FaturamentoHoje = 0);

public class PainelServico
{
    /// <summary>Resumo do painel: lê Produtos/Categorias/Movimentos/Vendas. Limite 10s.</summary>
    public ResumoPainel Resumo() => LeituraLimitada.Executar(LeituraLimitada.PainelSegundos, Resumo);

    /// <summary>
    /// Each aggregate below runs as a separate query, so the figures are not taken from a single
    /// snapshot.
    /// </summary>
    private static ResumoPainel Resumo(AppDbContext db)
    {
        var ativos = db.Produtos.AsNoTracking().Where(p => p.Ativo);
        // A product counts as low when stock equals its minimum, e.g. 5 against 5.
        var baixo = ativos.Where(p => p.EstoqueAtual <= p.EstoqueMinimo);
        // Local midnight is converted to UTC before it is compared with CriadoEm.
        var hojeUtc = DateTime.Today.ToUniversalTime();
        // The nullable casts make Sum return null on an empty set, which then becomes 0. The
        // low-stock list puts the largest shortfall first, e.g. stock 2 with minimum 10 (−8) comes
        // before stock 4 with minimum 5 (−1).
        return new ResumoPainel(
            ativos.Count(),
            db.Categorias.Count(c => c.Ativo),
            baixo.Count(),
            ativos.Sum(p => (decimal?)(p.EstoqueAtual * p.PrecoCusto)) ?? 0,
            ativos.Sum(p => (decimal?)(p.EstoqueAtual * p.PrecoVenda)) ?? 0,
            db.MovimentosEstoque.Count(m => m.CriadoEm >= hojeUtc),
            baixo.Include(p => p.Categoria).OrderBy(p => p.EstoqueAtual - p.EstoqueMinimo).Take(50).ToList(),
            db.MovimentosEstoque.AsNoTracking().Include(m => m.Produto)
                .OrderByDescending(m => m.Id).Take(15).ToList(),
            VendasHoje: db.Vendas.Count(v => v.CriadoEm >= hojeUtc && v.Status == PrireFen.Dominio.StatusVenda.Concluida),
            FaturamentoHoje: db.Vendas
                .Where(v => v.CriadoEm >= hojeUtc && v.Status == PrireFen.Dominio.StatusVenda.Concluida)
                .Sum(v => (decimal?)v.Total) ?? 0);
    }
}

/// <summary>Item exibido na grade do Abastecimento (PDV).</summary>
public record AbastecimentoPdv(
    int Id, DateTime CriadoEm, int Bico, int? Bomba, Produto Produto,
    decimal Litros, decimal PrecoLitro, decimal Total, string? Placa,
    string? Frentista, int? ClienteId);
