namespace PrireFen.Dados.Relatorios;

/// <summary>
/// Apoio à montagem dos relatórios do catálogo por grupo (<see cref="IRelatorio"/>), importado com
/// <c>using static</c> em Relatorios.cs.
/// </summary>
public static class BuilderRelatorio
{
}
