namespace PrireFen.Dados.Relatorios;

/// <summary>Filtro de um relatório do catálogo: o período, em dias locais (inclusive).</summary>
public record FiltroRelatorio(DateTime De, DateTime Ate);
