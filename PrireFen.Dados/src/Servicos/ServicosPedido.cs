using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed record ResultadoEnvio(
    IReadOnlyList<PedidoItem> Itens,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<(int Produto, string Motivo)> Recusados,
    bool Repetido);

public sealed record RecebimentoPedido(
    Guid Chave, int PedidoId, int CaixaId, FormaPagamento Forma, decimal Valor, int UsuarioId)
{
    public decimal? Recebido { get; init; }
    public string? Bandeira { get; init; }
    public string? Autorizacao { get; init; }
    /// <summary>
    /// Defaults to 1 when the initializer leaves it unset, so a request that never sets instalments
    /// counts as a single one.
    /// </summary>
    public int Parcelas { get; init; } = 1;
    public int? Pessoa { get; init; }
    public decimal? TaxaServicoPercentual { get; init; }
    public string? MotivoTaxa { get; init; }
}

public sealed record ResultadoRecebimento(PedidoPagamento Pagamento, TotalPedido Total, Venda Venda);

/// <summary>Conta por pessoa: os itens que lhe cabem, o valor desses itens, o seu quinhão do serviço, o crédito e o total.</summary>
public sealed record ContaPessoa(int? Pessoa, IReadOnlyList<ParcelaItemPedido> Itens, decimal ValorItens, decimal Servico, decimal Credito, decimal Total);
