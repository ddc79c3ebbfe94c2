using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Item a devolver: o de venda + devolvido (qtd/valor líquido) + líquido.</summary>
public record ItemDevolvivel(int VendaItemId, int ProdutoId, string Descricao, string? Unidade,
    decimal Quantidade, decimal PrecoUnitario, decimal Total, decimal JaDevolvido, decimal ValorJaDevolvido)
{
    /// <summary>
    /// Floored at zero so an over-returned item never shows negative: sold 2, returned 3 gives 0.
    /// </summary>
    public decimal Disponivel => Math.Max(0, Quantidade - JaDevolvido);
    public decimal? Liquido { get; init; }
}
