/*
 * Immutable positional record with required Nome, Codigo and Preco, nullable extras, and an int
 * Copias.
 */
using System;

namespace PrireFen.Dados.Servicos;

public sealed record DadosEtiqueta(
    string Nome, string Codigo, string? Ean, decimal Preco, decimal? PrecoDe,
    string? Cor, string? Tamanho, string? Referencia,
    decimal? ConteudoLiquido, string? UnidadeConteudo, DateOnly? Validade,
    int Copias);
