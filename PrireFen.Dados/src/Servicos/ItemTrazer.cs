/*
 * Immutable positional record in which only Total is nullable.
 */
using System;

namespace PrireFen.Dados.Servicos;

public sealed record ItemTrazer(string Fonte, int Id, string Titulo, string Detalhe, decimal? Total, DateTime Desde);
