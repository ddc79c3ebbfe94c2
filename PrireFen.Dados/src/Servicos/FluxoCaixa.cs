namespace PrireFen.Dados.Servicos;

/// <summary>
/// Totais de uma categoria no fluxo de caixa, realizados ou previstos.
/// </summary>
public record CategoriaFluxo(
    string Categoria,
    decimal Entradas,
    decimal Saidas,
    bool Previsto
)
{
    /// <summary>Diferença entre entradas e saídas da categoria.</summary>
    public decimal Liquido => Entradas - Saidas;
}

/// <summary>
/// Fluxo de caixa em um período, já com saldos por intervalo.
/// </summary>
public class FluxoCaixa
{
    public DateOnly De { get; init; }
    public DateOnly Ate { get; init; }
    public AgrupamentoFluxo Agrupamento { get; init; }
    public decimal SaldoInicial { get; init; }
    /// <summary>
    /// These totals are summed from Linhas on every read, so an empty list gives zero and they
    /// always match the lines.
    /// </summary>
    public decimal EntradasRealizadas => Linhas.Sum(l => l.EntradasRealizadas);
    public decimal SaidasRealizadas => Linhas.Sum(l => l.SaidasRealizadas);
    public decimal EntradasPrevistas => Linhas.Sum(l => l.EntradasPrevistas);
    public decimal SaidasPrevistas => Linhas.Sum(l => l.SaidasPrevistas);
    public decimal PrevistoAntesReceber { get; init; }
    public decimal PrevistoAntesPagar { get; init; }
    public decimal PrevistoAntes => PrevistoAntesReceber - PrevistoAntesPagar;
    /// <summary>
    /// Opening 1000 with 300 to receive and 100 to pay forecast before the period gives 1200.
    /// </summary>
    public decimal SaldoInicialProjetado => SaldoInicial + PrevistoAntes;
    /// <summary>
    /// Adds the period's realized and forecast movements on top of the projected opening balance.
    /// </summary>
    public decimal SaldoFinal =>
        SaldoInicialProjetado
            + EntradasRealizadas - SaidasRealizadas
            + EntradasPrevistas - SaidasPrevistas;
    /// <summary>
    /// Overdue amounts are kept apart and never enter SaldoFinal.
    /// </summary>
    public decimal VencidosReceber { get; init; }
    public decimal VencidosPagar { get; init; }
    public List<LinhaFluxo> Linhas { get; init; } = [];
    public List<CategoriaFluxo> Categorias { get; init; } = [];
}
