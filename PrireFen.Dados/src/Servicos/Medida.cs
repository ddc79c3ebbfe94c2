using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Venda por medida (granalha a peso, tecido a metro, vidro ao metro quadrado).
/// Ainda indisponível: RecursoIndisponivel falha ANTES de alterar qualquer dado — venda por medida não pode corromper o preço calculado.</summary>
public static class Medida
{
    /// <summary>
    /// Always throws before any argument is used, so callers get the RecursoIndisponivel error and
    /// never a price.
    /// </summary>
    public static decimal Calcular(
        ModoMedida modo,
        int pecas,
        decimal a,
        decimal b,
        decimal c,
        decimal? minimo,
        decimal? multiplo)
        => throw RecursoIndisponivel.Erro("Venda por medida");
}
