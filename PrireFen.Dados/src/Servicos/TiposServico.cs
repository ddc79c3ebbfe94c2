using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Resultado do pipeline de preço para um carrinho inteiro: total, o que de fato se
/// economizou entre as tabelas e o quanto ainda se deixou de economizar.
/// </summary>
public sealed record ResultadoPreco(
    IReadOnlyList<LinhaPrecificada> Linhas,
    decimal Subtotal,
    decimal Economia,
    decimal EconomiaClubePossivel,
    IReadOnlyList<string> Avisos,
    DateTime MomentoUtc);

/// <summary>
/// Tudo que um carrinho precisa conhecer do mundo para ser precificado: os produtos que nele
/// aparecem, seus códigos, as tabelas, faixas, promoções e rebaixas vigentes, e o cliente.
/// </summary>
public sealed record DadosPreco(
    IReadOnlyDictionary<int, Produto> Produtos,
    IReadOnlyDictionary<int, ProdutoCodigo> Codigos,
    IReadOnlyList<TabelaPreco> Tabelas,
    IReadOnlyList<FaixaQuantidade> Faixas,
    IReadOnlyList<Promocao> Promocoes,
    IReadOnlyDictionary<int, EtiquetaRebaixa> Rebaixas,
    Cliente Cliente);

/// <summary>Produto cujo custo de reposição subiu (ou desceu).</summary>
public sealed record SugestaoPreco(
    int ProdutoId,
    string Nome,
    decimal CustoAnterior,
    decimal CustoNovo,
    decimal PrecoAtual,
    decimal Sugerido);
