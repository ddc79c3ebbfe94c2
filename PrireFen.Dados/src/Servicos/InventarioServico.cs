/*
 * Holds the totals from applying an inventory count and a per-item view of one count line, whose
 * computed properties derive difference, value and status from the counted quantity.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public record ResultadoInventario(int Ajustados, int Zerados, decimal ValorSobras, decimal ValorFaltas,
    int LimitadosAZero);

public record ItemInventarioInfo(int Id, int InventarioId, int ProdutoId, string Codigo, string? CodigoBarras,
    string Produto, string? Unidade, decimal Custo, decimal SaldoSistema, decimal? Contado,
    DateTime? ContadoEm, string Usuario, decimal EstoqueAtual)
{
    public decimal? Diferenca => Contado is { } c ? c - SaldoSistema : null;
    public decimal? ValorDiferenca => Diferenca is { } d ? Math.Round(d * Custo, 2) : null;
    /// <summary>
    /// Adds the stock movement since the snapshot to the count and floors it at zero: counted 10,
    /// snapshot 12, current 15 gives 10 + 3 = 13.
    /// </summary>
    public decimal? SaldoPrevisto => Contado is { } c
        ? Math.Max(0, c + (EstoqueAtual - SaldoSistema)) : null;
    public string Situacao => Diferenca switch
    {
        null => "pendente",
        > 0 => "sobra",
        < 0 => "falta",
        _ => "ok",
    };
}
