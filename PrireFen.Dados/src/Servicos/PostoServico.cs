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

    /// <summary>Leitura do medidor eletrônico do tanque, quando houver.</summary>
    public LeituraDireta? Direta { get; init; }

    /// <summary>Nível pela última medição do tanque, sem descontar abastecimentos;
    /// sem medição (nulo), o volume fica zero.</summary>
    public NivelTanque(Tanque tanque, decimal? medido)
        : this(tanque, VolumeMedido(tanque, medido), PercentualDe(tanque, VolumeMedido(tanque, medido)),
            PercentualDe(tanque, VolumeMedido(tanque, medido)) < PostoServico.NivelBaixoPercentual,
            medido is null, medido is null ? "sem medição" : "última medição")
    {
    }

    public decimal Litros => Volume;

    /// <summary>Nenhuma medição do tanque: o nível vem só do estoque do sistema (ou é zero).</summary>
    public bool SemLeitura => Origem?.Contains("sem medição") == true;

    private static decimal VolumeMedido(Tanque t, decimal? medido) =>
        Math.Round(Math.Clamp(medido ?? 0m, 0m, t.Capacidade), 3);

    private static decimal PercentualDe(Tanque t, decimal volume) =>
        t.Capacidade > 0 ? Math.Round(volume / t.Capacidade * 100, 1) : 0;
}

/// <summary>Leitura do medidor eletrônico de um tanque: o circuito e o volume lido.</summary>
public record LeituraDireta(string Circuito, decimal Volume);
