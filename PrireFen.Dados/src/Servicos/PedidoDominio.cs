/*
 * Holds data shapes for orders: customer and delivery details, a query filter built from a tab
 * situation, result records for items with warnings and for summary counts, and an exception for
 * business-rule failures. The bill-splitting helpers in DivisaoConta each throw the exception that
 * RecursoIndisponivel.Erro builds for their feature.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static class DivisaoConta
{
    public static IReadOnlyList<decimal> Igual(decimal saldo, int partes)
        => throw RecursoIndisponivel.Erro("Dividir a conta");

    public static IReadOnlyList<ContaPessoa> PorPessoa(
        TotalPedido t,
        IReadOnlyList<PedidoItem> itens,
        IReadOnlyList<PedidoPagamento> creditos,
        int pessoas)
        => throw RecursoIndisponivel.Erro("Dividir a conta por pessoa");

    public static IReadOnlyList<ParcelaItemPedido> Fracionar(PedidoItem item, int partes)
        => throw RecursoIndisponivel.Erro("Dividir item");
}

public record EtiquetaPedido(Produto Produto, decimal Quantidade, decimal PrecoUnitario, decimal Total);

public class DadosPedido
{
    public int? ClienteId { get; set; }
    public string? ClienteNome { get; set; }
    public string? Telefone { get; set; }
    public string? Endereco { get; set; }
    public string? Bairro { get; set; }
    public string? Referencia { get; set; }
    public decimal TaxaEntrega { get; set; }
    /// <summary>
    /// Defaults to true, so it stays on unless a caller sets it to false.
    /// </summary>
    public bool SalvarCliente { get; set; } = true;
    public decimal? TrocoPara { get; set; }
    public FormaPagamento? FormaPrevista { get; set; }
    public int? PrevisaoMinutos { get; set; }
    public string? Observacao { get; set; }
    public string? Entregador { get; set; }
}

public class FiltroPedidos
{
    public IReadOnlyCollection<TipoPedido>? Tipos { get; set; }
    public IReadOnlyCollection<StatusPedido>? Status { get; set; }
    /// <summary>
    /// PorSituacao("hoje") sets De and Ate to the same value, DateTime.Today, which is midnight of
    /// the current local day.
    /// </summary>
    public DateTime? De { get; set; }
    public DateTime? Ate { get; set; }
    public string? Busca { get; set; }

    /// <summary>
    /// PorSituacao turns this on for "prontos" and for the default situation, and leaves it false
    /// for "rota" and "hoje".
    /// </summary>
    public bool IncluirPagosEmAndamento { get; set; }

    /// <summary>
    /// Defaults to 500, and PorSituacao never changes it, so every preset filter carries that
    /// value.
    /// </summary>
    public int Limite { get; set; } = 500;

    /// <summary>
    /// Filtro de uma situação da aba de pedidos: "andamento" (o padrão, também para texto vazio ou
    /// desconhecido: os abertos e os pagos ainda no preparo), "prontos", "rota" (saiu para entrega)
    /// ou "hoje" (todos os do dia, inclusive pagos e cancelados).
    /// </summary>
    public static FiltroPedidos PorSituacao(string? situacao) => (situacao ?? "").Trim().ToLowerInvariant() switch
    {
        "prontos" => new() { Status = [StatusPedido.Pronto], IncluirPagosEmAndamento = true },
        "rota" => new() { Status = [StatusPedido.SaiuParaEntrega] },
        "hoje" => new() { De = DateTime.Today, Ate = DateTime.Today },
        _ => new()
        {
            Status = [StatusPedido.Aberto, StatusPedido.EmPreparo, StatusPedido.Pronto, StatusPedido.SaiuParaEntrega, StatusPedido.Entregue],
            IncluirPagosEmAndamento = true
        }
    };
}

/// <summary>
/// Derives from RegraNegocioException, so a catch for that base type also catches this one. The
/// constructor only passes the message through.
/// </summary>
public sealed class LiberacaoSupervisorException : RegraNegocioException
{
    public LiberacaoSupervisorException(string mensagem) : base(mensagem) { }
}

public record ResultadoItens(List<PedidoItem> Itens, List<string> Avisos);

public record ResumoPedidos(int ComandasAbertas, int PedidosEmPreparo, int DeliveryEmRota, decimal TotalEmAberto);
