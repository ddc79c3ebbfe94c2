/*
 * Init-only record set through object initializers; every property may be null except Retirada,
 * which defaults to false.
 */
using System;

namespace PrireFen.Dados.Servicos;

public sealed record EntregaNova
{
    public string? Nome { get; init; }
    public string? Telefone { get; init; }
    public string? Endereco { get; init; }
    public string? Bairro { get; init; }
    public DateOnly? Data { get; init; }
    public string? Turno { get; init; }
    public bool Retirada { get; init; }
}
