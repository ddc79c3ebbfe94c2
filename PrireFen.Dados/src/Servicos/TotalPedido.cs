namespace PrireFen.Dados.Servicos;

/// <summary>
/// O total de um pedido — a soma do que pede, a taxa de entrega e o
/// desconto, com o saldo.
/// </summary>
/// <param name="Creditos">Créditos da conta — o que o cliente paga a menos.</param>
public sealed record TotalPedido(
	decimal Itens,
	decimal JaPagoItens,
	decimal TaxaEntrega,
	decimal Desconto,
	decimal Servico,
	decimal Creditos,
	decimal Saldo);
