using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Regra única de "tem custo": o custo do PRÓPRIO item se existe, ou, na falta dele,
/// o custo do produto (o "custo padrão").
/// Sem custo nem no item nem no produto, não tem custo.</summary>
public static class CustoRegras
{
    /// <summary>
    /// The item's own cost wins even when zero. Item 0 with product 5 gives false, while null with
    /// product 5 gives true.
    /// </summary>
    public static bool TemCusto(decimal? custoItem, decimal custoProduto)
        => (custoItem ?? custoProduto) > 0;
}
