/*
 * Immutable input for a new receipt, carrying a list of payment forms with their amounts, while
 * the optional total, title ids, waived charges and authorizer are set through init properties.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed record ReciboNovo(
    Guid Chave,
    int CaixaId,
    int UsuarioId,
    int? ClienteId,
    TipoRecibo Tipo,
    IReadOnlyList<FormaRecibo> Formas)
{
    public decimal? Valor { get; init; }
    /// <summary>
    /// Starts as an empty array, so it is not null when no title ids are given.
    /// </summary>
    public IReadOnlyList<int> TituloIds { get; init; } = Array.Empty<int>();
    public decimal DispensaEncargos { get; init; }
    public int? AutorizadoPorId { get; init; }
}

public sealed record FormaRecibo(
    FormaPagamento Forma,
    decimal        Valor,
    decimal?       Recebido  = null,
    string?        Bandeira  = null,
    string?        Autorizacao = null,
    int            Parcelas  = 1);
