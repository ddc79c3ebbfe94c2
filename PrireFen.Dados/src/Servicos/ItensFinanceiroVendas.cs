using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Um item de uma venda: a mercadoria e a quantidade (pode fracionar: 0,5
/// kg). Os demais dados sao opcionais.
///
/// PrecoInformado troca o preco unitario do item e TotalFixo fecha o total
/// do item. DescontoManual e o ajuste livre de desconto, em reais.
/// EtiquetaRebaixaId aplica o desconto de uma etiqueta de rebaixa.
/// VendedorId atribui o vendedor.
/// </summary>
public sealed record ItemVenda(int ProdutoId, decimal Quantidade)
{
    public int? CodigoId { get; init; }

    public decimal? QuantidadeEmbalagem { get; init; }

    /// <summary>
    /// Null means no price was given. A value of 0 is still a given price.
    /// </summary>
    public decimal? PrecoInformado { get; init; }

    /// <summary>
    /// Null means the total is not fixed. A value of 0 fixes the total at zero.
    /// </summary>
    public decimal? TotalFixo { get; init; }

    /// <summary>
    /// Not nullable, so an item with no manual discount carries 0. Unlike the optional price
    /// fields, an absent discount cannot be told apart from a zero discount.
    /// </summary>
    public decimal DescontoManual { get; init; }

    public int? EtiquetaRebaixaId { get; init; }

    public int? VendedorId { get; init; }

    public string? Observacao { get; init; }

    /// <summary>
    /// As medidas do item, em texto (JSON).
    /// </summary>
    public string? MedidasJson { get; init; }

    public bool ParaViagem { get; init; }

    /// <summary>
    /// Os complementos escolhidos para o item.
    /// </summary>
    public IReadOnlyList<ComplementoEscolhido> Complementos { get; init; } = Array.Empty<ComplementoEscolhido>();

    /// <summary>
    /// As series (IMEIs, no caso do celular) dos serializados do item.
    /// </summary>
    public IReadOnlyList<string> Series { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A situacao de entrega do item.
    /// </summary>
    public StatusEntregaItem Entrega { get; init; }

    public int? DocumentoItemId { get; init; }

    public int? OrdemServicoItemId { get; init; }

    public int? PacoteSaldoId { get; init; }

    public bool Divergencia { get; init; }

    public string? DescricaoAvulsa { get; init; }
}

/// <summary>
/// Uma parcela do que foi consumido num item de pedido: a quantidade e,
/// opcionalmente, o valor que a parcela paga.
/// </summary>
public sealed record ParcelaItemPedido(
    int PedidoItemId,
    decimal Quantidade,
    decimal? Valor = null);

/// <summary>
/// O que cobrar num pedido: parcelas de itens, a taxa de servico opcional,
/// o motivo dela, a pessoa e o credito a usar.
/// </summary>
public sealed record CobrancaPedido(int PedidoId)
{
    /// <summary>
    /// Has no default, so null and an empty list stay two different states.
    /// </summary>
    public IReadOnlyList<ParcelaItemPedido>? Itens { get; init; }

    /// <summary>
    /// Null means no fee was given. A value of 0 is a given rate of zero.
    /// </summary>
    public decimal? TaxaServicoPercentual { get; init; }

    public string? MotivoTaxa { get; init; }

    public int? Pessoa { get; init; }

    public decimal? CreditoUsar { get; init; }
}
