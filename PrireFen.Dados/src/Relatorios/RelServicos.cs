/*
 * Holds a static read-only collection of reports, initialized empty here.
 */
namespace PrireFen.Dados.Relatorios;

public static class RelServicos
{
    public static IReadOnlyList<IRelatorio> Itens { get; } = [];
}
