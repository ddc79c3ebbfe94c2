using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Matriz de grade de um produto: eixos de linha e coluna com as células
/// mescladas.
/// </summary>
/// <param name="Pai">Produto SKU pai.</param>
/// <param name="Linha">Eixo de linha.</param>
/// <param name="Coluna">Eixo de coluna.</param>
/// <param name="Celulas">Lista de células da matriz.</param>
public sealed record MatrizGrade(
    Produto Pai,
    GradeEixo Linha,
    GradeEixo Coluna,
    IReadOnlyList<CelulaGrade> Celulas);
