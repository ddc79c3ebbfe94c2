/*
 * Immutable record of one product's litres, value, count, price and stock.
 */
namespace PrireFen.Dados.Servicos;

public record CombustivelDia(int ProdutoId, string Nome, string Unidade, decimal Litros, decimal Valor, int Quantidade, decimal Preco, decimal EstoqueSistema);
