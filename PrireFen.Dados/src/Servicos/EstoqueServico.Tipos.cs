using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Pedido de um movimento de estoque, com dados de lote.</summary>
/// <param name="ProdutoId">Produto movimentado.</param>
/// <param name="Tipo">Classificacao do movimento.</param>
/// <param name="Quantidade">Quantidade movimentada.</param>
public sealed record MovimentoLote(
    int ProdutoId,
    TipoMovimento Tipo,
    decimal Quantidade)
{
    /// <summary>Custo unitario da origem, quando informado.</summary>
    public decimal? Custo { get; init; }

    /// <summary>Documento de origem (venda, compra, op, NF).</summary>
    public string? Documento { get; init; }

    /// <summary>Observacao livre do operador.</summary>
    public string? Observacao { get; init; }

    /// <summary>Motivo padronizado.</summary>
    public MotivoMovimento Motivo { get; init; }

    /// <summary>Item da venda (cancelamento, devolucao).</summary>
    public int? VendaItemId { get; init; }

    /// <summary>Lote do produto.</summary>
    public int? LoteId { get; init; }

    /// <summary>Deposito da movimentacao.</summary>
    public int? DepositoId { get; init; }

    /// <summary>Fornecedor (entrada, devolucao).</summary>
    public int? FornecedorId { get; init; }
}

/// <summary>Resultado de uma explosao de lotes: quanto de cada lote foi consumido.</summary>
public sealed record ConsumoLote(
    int? VendaItemId,
    int ProdutoId,
    int LoteId,
    decimal Quantidade);

/// <summary>Resultado de uma operacao de estoque.</summary>
/// <param name="Movimentos">Movimentos gravados.</param>
/// <param name="Lotes">Consumos de lote gerados.</param>
/// <param name="Avisos">Mensagens nao fatais.</param>
public sealed record ResultadoEstoque(
    IReadOnlyList<MovimentoEstoque> Movimentos,
    IReadOnlyList<ConsumoLote> Lotes,
    IReadOnlyList<string> Avisos);

/// <summary>Componente consumido por um lote de producao.</summary>
/// <param name="ProdutoId">Insumo consumido.</param>
/// <param name="Quantidade">Quantidade consumida.</param>
/// <param name="CustoUnitario">Custo unitario do insumo.</param>
/// <param name="ValorRateado">Valor rateado para o componente.</param>
public sealed record ComponenteExplodido(
    int ProdutoId,
    decimal Quantidade,
    decimal? CustoUnitario,
    decimal ValorRateado);
