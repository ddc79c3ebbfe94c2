using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Holds one period's totals alongside the previous period's, the base for Variacao.
/// </summary>
public sealed record PeriodoLoja(
    decimal Vendido,
    int Vendas,
    decimal VendidoAntes,
    int VendasAntes)
{
    /// <summary>
    /// Null when the previous period had no sales or a non-positive total, so there is never a
    /// division by zero. Example: 150 against 120 gives 25. Midpoints round to even, so 12.5
    /// becomes 12.
    /// </summary>
    public decimal? Variacao => VendasAntes == 0 || VendidoAntes <= 0
        ? null                                          // sem base de comparação
        : Math.Round((Vendido - VendidoAntes) / VendidoAntes * 100m, 0);
}

// Lucro com explicação
public sealed record LucroEstimado(
    decimal Lucro,              // só das vendas que têm custo conhecido
    decimal VendasComCusto,
    decimal VendasSemCusto);    // ficam fora da conta, não viram custo 0

public sealed record ResumoLoja(
    PeriodoLoja Hoje,
    PeriodoLoja Semana,
    PeriodoLoja Mes,
    IReadOnlyList<(FormaPagamento Forma, decimal Total, int Quantidade)> Formas,
    IReadOnlyList<PontoGrafico> MaisVendidos,
    LucroEstimado? Lucro,       // nulo para quem não vê custo
    IReadOnlyList<Produto> Acabando,
    int AcabandoTotal,
    decimal FiadoAReceber,
    int ClientesDevendo,        // com fiado não pago
    IReadOnlyList<(string Nome, decimal Devendo)> MaioresFiados,
    bool CaixaAberto,
    decimal? DinheiroNoCaixa,
    IReadOnlyList<PontoGrafico> Ultimos14Dias,
    bool LojaSemVendas);        // todos os períodos = 0
