using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Dados de um abastecimento.</summary>
public record AbastecimentoInfo(
    int Id, DateTime CriadoEm, int BicoId, int BicoNumero, int? Bomba, int TanqueNumero,
    int ProdutoId, string Combustivel, decimal Litros, decimal PrecoLitro, decimal Total,
    decimal EncerranteInicial, decimal EncerranteFinal, StatusAbastecimento Status,
    int? FrentistaId, string? Frentista, string? Placa, int? Km,
    int? ClienteId, string? Cliente, int? VendaId, string? Origem)
{
    public string StatusTexto => PostoServico.StatusTexto(Status);
    /// <summary>
    /// The pump is shown only when known, e.g. "Bico 3 · bomba 2".
    /// </summary>
    public string BicoTexto => Bomba.HasValue ? $"Bico {BicoNumero} · bomba {Bomba.Value}" : $"Bico {BicoNumero}";
}

/// <summary>Nivel de um tanque.</summary>
public record NivelTanque(
    Tanque Tanque, decimal Volume, decimal Percentual, bool Baixo, bool Estimado, string? Origem)
{
    /// <summary>
    /// Empty when the tank has no product.
    /// </summary>
    public string Combustivel => Tanque.Produto?.Nome ?? "";
    /// <summary>
    /// Clamped at zero, so a reading above capacity (capacity 5000, volume 5100) gives 0 free
    /// litres instead of -100.
    /// </summary>
    public decimal Livre => Math.Max(0m, Tanque.Capacidade - Volume);
}
