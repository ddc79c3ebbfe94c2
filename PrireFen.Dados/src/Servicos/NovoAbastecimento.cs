/*
 * Two value records: an input request and a result of five decimals.
 */
namespace PrireFen.Dados.Servicos;

/// <summary>
/// Omitted optional arguments stay null; Afericao defaults to false.
/// </summary>
public record NovoAbastecimento(
    int BicoId,
    ModoAbastecimento Modo,
    decimal Quantia,
    string? Placa = null,
    int?    Km    = null,
    int?    ClienteId = null,
    bool    Afericao = false);

public record CalculoAbastecimento(
    decimal Litros,
    decimal PrecoLitro,
    decimal Total,
    decimal EncerranteInicial,
    decimal EncerranteFinal);
