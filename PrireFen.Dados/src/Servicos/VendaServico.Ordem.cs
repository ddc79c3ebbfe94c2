using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>A venda no caixa e tudo o que ela mexe ao mesmo tempo.</summary>
public partial class VendaServico
{
    /// <summary>Se o cliente segurou o cupom além disso, o preço corrente intervém.</summary>
    public static readonly TimeSpan PrecoCongelado = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Everything Executar needs for one sale. Unico charges the whole total in one form and, when
    /// set, wins over Pagamentos. Requisicao and Hash are only set together, by
    /// Finalizar(VendaRequisicao). With Requisicao null, the total, permission and packaging checks
    /// are skipped.
    /// </summary>
    private sealed record Ordem
    {
        public required int CaixaId { get; init; }
        public required int UsuarioId { get; init; }
        public IReadOnlyList<ItemVenda> Itens { get; init; } = Array.Empty<ItemVenda>();
        public decimal Desconto { get; init; }
        public IReadOnlyList<PagamentoNovo>? Pagamentos { get; init; }
        public (FormaPagamento Forma, decimal? Recebido)? Unico { get; init; }
        public string? Cliente { get; init; }
        public int? ClienteId { get; init; }
        public int? PedidoId { get; init; }
        public IReadOnlyList<int> AbastecimentoIds { get; init; } = Array.Empty<int>();
        public int? AutorizadoPorId { get; init; }
        public VendaRequisicao? Requisicao { get; init; }
        public string? Hash { get; init; }
    }

    /// <summary>Uma linha da venda: o item, se veio do pedido ou do abastecimento, e o que entrou dentro dele.</summary>
    private sealed class LinhaVenda
    {
        public required VendaItem Item { get; init; }
        /// <summary>
        /// True for lines from the order or the fuel dispensing, whose price was already recorded
        /// there rather than computed now.
        /// </summary>
        public bool DaOrigem { get; init; }
        public IReadOnlyList<PedidoItemComplemento> Complementos { get; init; } = Array.Empty<PedidoItemComplemento>();
        /// <summary>
        /// Settable because the explosion loop in ExecutarUmaVez fills it after the line is built
        /// and priced.
        /// </summary>
        public IReadOnlyList<ComponenteExplodido> Partes { get; set; } = Array.Empty<ComponenteExplodido>();

        /// <summary>O que esta linha baixa do estoque: o item e o que entrou dentro dele (embalagem, composição).</summary>
        public IEnumerable<(int ProdutoId, decimal Quantidade)> Consumo(IReadOnlyDictionary<int, Produto> produtos)
            => Partes.Select(x => (x.ProdutoId, x.Quantidade)).Prepend((Item.ProdutoId, Item.Quantidade))
                     .Where(x => MotorEstoque.Controla(produtos[x.ProdutoId]));
    }
}
