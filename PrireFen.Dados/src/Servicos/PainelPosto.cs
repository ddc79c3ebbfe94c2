/*
 * Immutable record bundling the BicoPainel list, tank levels and per-product rows with overall
 * totals and counts.
 */
namespace PrireFen.Dados.Servicos;

public record PainelPosto(
    List<BicoPainel> Bicos,
    List<NivelTanque> Tanques,
    List<CombustivelDia> PorCombustivel,
    decimal LitrosHoje,
    decimal ValorHoje,
    int Pendentes,
    decimal PendentesValor,
    int TanquesBaixos,
    int Afericoes);
