using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Immutable pairing of a customer with a balance. Record equality compares both.
/// </summary>
public record ClienteSaldo(Cliente Cliente, decimal Saldo);
