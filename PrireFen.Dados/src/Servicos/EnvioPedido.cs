namespace PrireFen.Dados.Servicos;

/// <summary>
/// Um envio de pedido: o pedido destino, os itens e quem originou.
/// <paramref name="Origem"/> identifica o ponto de partida do envio.
/// </summary>
public sealed record EnvioPedido(
    Guid Chave,
    int PedidoId,
    IReadOnlyList<ItemPedidoNovo> Itens,
    int? UsuarioId,
    string Origem,
    string? CodigoDia = null);
