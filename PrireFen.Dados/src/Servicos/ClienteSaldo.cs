using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Immutable pairing of a customer with a balance. Record equality compares both.
/// </summary>
public record ClienteSaldo(Cliente Cliente, decimal Saldo)
{
    /// <summary>O cliente nos deve.</summary>
    public bool Devendo => Saldo > 0;

    /// <summary>O cliente pagou a mais e ficou com crédito.</summary>
    public bool Adiantado => Saldo < 0;
}
