using Microsoft.EntityFrameworkCore;
using PrireFen.Dados;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Item de um pedido novo. <see cref="Observacao"/> é comentário encaminhado
/// ao maker daquele item; <see cref="Etiqueta"/> é rótulo livre de
/// organização (ex.: "Mesa 3", "Entrega"). Nenhum dos dois entra no cálculo
/// do preço, do subsídio da carteira de pontos nem da base de comissão.
/// </summary>
/// <param name="Pessoa">Comensal (quem comeu) na mesa — informativo, atribuído pelo maître. Não divide a conta (regra documentada). Aceita outra pessoa da empresa, não só cadastrado como cliente.</param>
/// <param name="CursoId">Etapa do serviço à mesa: cada item viaja com a etapa (CursoId), e quando alguém tem "pronto" é daquela etapa. Opcional.</param>
/// <param name="CodigoId">Código do produto ("ir ao balcão") — revelado na mesa, desde que o produto tenha ProdutoMesa.Codigo. Opcional.</param>
/// <param name="ParaViagem">Comida para viagem: o item sempre sai "agora", junto com os pedidos imediatos.</param>
/// <param name="EmEspera">Em espera/agendado: só sai na saída da mesa fechar (a ser saciado na CHEGADA, não imediato).</param>
/// <param name="MedidasJson">Medidas digitadas (Carne/Rodízio por kg) — gravadas cruas na linha do item, consumidas pelo futuro impresso térmico.</param>
public record ItemPedidoNovo(
    int ProdutoId,
    decimal Quantidade,
    string? Observacao = null,
    string? Etiqueta = null)
{
    /// <summary>
    /// Defaults to an empty list so UsaPedidoMesa can read Count directly. A single add-on is enough to
    /// send the item through PedidoMesa.
    /// </summary>
    public IReadOnlyList<ComplementoEscolhido> Complementos { get; init; } =
        Array.Empty<ComplementoEscolhido>();

    /// <summary>
    /// UsaPedidoMesa tests HasValue, so any diner number, zero included, moves the item to PedidoMesa. Leave
    /// it null to keep the ItemVenda path.
    /// </summary>
    public int? Pessoa { get; init; }
    /// <summary>
    /// Same rule as Pessoa: a set course, whatever its value, routes the item through PedidoMesa.
    /// </summary>
    public int? CursoId { get; init; }
    /// <summary>
    /// A product code set here is enough on its own to route the item through PedidoMesa.
    /// </summary>
    public int? CodigoId { get; init; }
    /// <summary>
    /// EmEspera and ParaViagem each route to PedidoMesa when true. With both false, routing depends on
    /// the other fields.
    /// </summary>
    public bool EmEspera { get; init; }
    public bool ParaViagem { get; init; }
    /// <summary>
    /// Any non-null text routes the item to PedidoMesa, since that path is the one that saves this
    /// field. The text is kept as typed and is not parsed here.
    /// </summary>
    public string? MedidasJson { get; init; }

    /// <summary>
    /// Com complementos, comensal, etapa, código, espera/agendado, para
    /// viagem ou medidas o pedido vai pelo PedidoMesa; sem nada disso
    /// continua pelo caminho enxuto (ItemVenda) que a venda delivery/comanda
    /// já usava. MedidasJson entra aqui porque é o único recurso que SÓ
    /// AbrirMesaComPedido sabe gravar (GerarPedido não grava MedidasJson) — o
    /// roteamento antigo (Complementos+Pessoa+CursoId) deixava MedidasJson de
    /// fora, e na mesa nova não havia como digitá-la.
    /// </summary>
    internal bool UsaPedidoMesa =>
        Complementos.Count > 0 || Pessoa.HasValue || CursoId.HasValue ||
        CodigoId.HasValue || EmEspera || ParaViagem || MedidasJson is not null;
}

/// <summary>Item para <see cref="ServicoVendaNova.GerarCompra"/>: produto, quantidade e custo unitário da compra.</summary>
public record ItemVendaNova(int ProdutoId, decimal Quantidade, decimal PrecoUnitario)
{
    /// <summary>
    /// Subtotal fixo do item, quando a nota de compra foi informada explicitamente
    /// (campo "valores" do XML da NFC-e). Nulo = venda deriva Quantidade ×
    /// PrecoUnitario, e o balcão e o delivery não muda.
    /// </summary>
    public decimal? TotalFixo { get; init; }
}

/// <summary>Forma de pagamento informada na finalização de um pedido novo.</summary>
/// <param name="ValorRecebido">Dinheiro entregue pelo cliente (troco = recebido − valor); null = valor exato.</param>
/// <param name="Bandeira">Bandeira do cartão/vale — obrigatória em Credito/Debito/Vale.</param>
/// <param name="Autorizacao">NSU/autorização — obrigatória em Credito/Debito.</param>
/// <param name="CodigoVale">Código do vale-baixa — obrigatório em Vale: passa pelo
/// mesmo processamento do pedido pago (vale, respeitando a regra da licença compartilhada).</param>
public record PagamentoNovo(
    FormaPagamento Forma,
    decimal Valor,
    decimal? ValorRecebido = null,
    string? Bandeira = null,
    string? Autorizacao = null,
    int Parcelas = 1,
    string? CodigoVale = null)
{
    /// <summary>idPlanoParcela do plano escolhido via /planoparcela — obrigatório em Crediario.</summary>
    public int? PlanoCrediarioId { get; init; }

    /// <summary>Vencimentos informados (caixa pode ajustar) — obrigatória em Crediario, soma == Valor.</summary>
    public IReadOnlyList<(DateOnly vencimento, decimal valor)>? ParcelasCrediario { get; init; }

    /// <summary>Adiantamento de fornecedor a vincular ao baixar a compra — opcional; ignorado em venda e compra a prazo.</summary>
    public int? AdiantamentoId { get; init; }
}
