/*
 * Declares records for product queries: a filter that carries search criteria and paging settings,
 * and a page result that pairs the returned items with a total count.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed record FiltroProduto
{
    public string? Busca { get; init; }
    public int? CategoriaId { get; init; }
    public int? MarcaId { get; init; }
    public int? ColecaoId { get; init; }
    public bool IncluirPais { get; init; }
    public bool IncluirInsumos { get; init; }
    /// <summary>
    /// When an initializer leaves them unset, SomenteVendaveis is true and Limite is 50.
    /// </summary>
    public bool SomenteVendaveis { get; init; } = true;
    public int Limite { get; init; } = 50;
    public int Pular { get; init; }
}

public sealed record PaginaProdutos(List<Produto> Itens, int Total);

/// Célula da grade: produto na combinação linha × coluna, com saldo, disponível e preço.
public sealed record CelulaGrade(int? ProdutoId, int? ValorLinhaId, int? ValorColunaId, decimal Saldo, decimal Disponivel, decimal Preco, string Codigo);
