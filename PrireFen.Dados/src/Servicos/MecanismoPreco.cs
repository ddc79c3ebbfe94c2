/*
 * Declares the immutable records that carry data for pricing: an input line with optional
 * overrides and frozen values, a context holding the moment, channel, customer flags and payment
 * forms, and a priced output line.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed record LinhaPreco(
    int Indice,
    int ProdutoId,
    decimal Quantidade)
{
    public int? CodigoId { get; init; }
    public decimal? PrecoInformado { get; init; }
    public decimal? TotalFixo { get; init; }
    public decimal DescontoManual { get; init; }
    public decimal AcrescimoUnitario { get; init; }
    public int? EtiquetaRebaixaId { get; init; }
    public decimal? PrecoCongelado { get; init; }
    public decimal? DescontoPromocaoCongelado { get; init; }
}

public sealed record ContextoPreco(
    DateTime MomentoUtc,
    CanalVenda Canal)
{
    public int? ClienteId { get; init; }
    public int? TabelaPrecoId { get; init; }
    public int? AmbienteId { get; init; }
    public bool EhClube { get; init; }
    public bool Aniversariante { get; init; }
    /// <summary>
    /// Formas starts as null despite its non-nullable type, so every creator must set it in the
    /// initializer.
    /// </summary>
    public IReadOnlySet<FormaPagamento> Formas { get; init; } = null!;
}

/// <summary>
/// Dica is the only member that may be null.
/// </summary>
public sealed record LinhaPrecificada(
    int Indice,
    int ProdutoId,
    decimal Quantidade,
    decimal PrecoTabela,
    decimal PrecoUnitario,
    decimal DescontoManual,
    decimal DescontoPromocao,
    decimal Total,
    OrigemPreco Origem,
    int? PromocaoId,
    string Explicacao,
    string? Dica);
