namespace PrireFen.Dominio;

// Pedido de mesa ou de entrega; antecede a venda.
public class Pedido : Entidade
{
    public TipoPedido Tipo { get; set; }
    public string? Identificador { get; set; }   // número da mesa ou do pedido

    // Chave pública da comanda.
    public Guid? Chave { get; set; }
    public int? Senha { get; set; }              // senha da comanda para o cliente
    public int? ClienteId { get; set; }
    public string? ClienteNome { get; set; }
    public string? Telefone { get; set; }

    public int? MesaId { get; set; }
    public int Pessoas { get; set; } = 1;
    /// <summary>
    /// Defaults to true, so new orders go to the kitchen unless they are held back.
    /// </summary>
    public bool LiberadoCozinha { get; set; } = true;

    public int? PedidoPaiId { get; set; }
    public int? GarcomId { get; set; }
    public string? Apelido { get; set; }
    public bool ParaViagem { get; set; }
    public DateTime? PreContaEm { get; set; }
    public int PreContaVias { get; set; }
    public decimal? PreContaTotal { get; set; }
    public bool ContaBloqueada { get; set; }
    public decimal? TaxaServicoPercentual { get; set; }
    public string? MotivoTaxaRemovida { get; set; }
    public int? TaxaRemovidaPorId { get; set; }

    // Serviço cobrado acumulado ao longo da sessão da mesa.
    public decimal ServicoCobrado { get; set; }
    public int? EntregadorId { get; set; }
    public int? AreaEntregaId { get; set; }
    public decimal RepasseEntregador { get; set; }
    public DateTime? AgendadoPara { get; set; }

    public StatusPedido Status { get; set; } = StatusPedido.Aberto;
    public string Origem { get; set; } = "Desktop";
    public string? Localizador { get; set; }
    public string? Endereco { get; set; }
    public string? Bairro { get; set; }
    public string? Cep { get; set; }
    public string? Referencia { get; set; }
    public decimal TaxaEntrega { get; set; }
    public decimal Desconto { get; set; }
    public string? Observacao { get; set; }
    public FormaPagamento? FormaPagamentoPrevista { get; set; }
    /// <summary>
    /// Amount the customer will pay with. A Total of 43 with TrocoPara 50 means 7 in change must be
    /// brought.
    /// </summary>
    public decimal? TrocoPara { get; set; }
    /// <summary>
    /// Free-text courier name, separate from EntregadorId. This class does not keep the two in
    /// sync.
    /// </summary>
    public string? Entregador { get; set; }
    public int? UsuarioId { get; set; }           // quem abriu o pedido
    public int? VendaId { get; set; }             // preenchido ao finalizar
    public DateTime? PrevisaoEm { get; set; }
    public DateTime? FechadoEm { get; set; }
    public DateTime? CanceladoEm { get; set; }
    public string? MotivoCancelamento { get; set; }

    public List<PedidoItem> Itens { get; set; } = [];

    // Mesas adicionais juntadas ao pedido.
    public List<PedidoMesa> MesasExtras { get; set; } = [];

    // Totais: itens cancelados não entram.
    public decimal TotalItens => Itens
        .Where(i => i.Status != StatusItemPedido.Cancelado)
        .Sum(i => i.Total);
    /// <summary>
    /// TotalItens sums each item's stored Total and leaves out only cancelled items. The delivery
    /// fee is added and the discount subtracted, floored at zero: items 40, fee 5 and discount 50
    /// give 0, not -5. If Itens is not loaded it stays empty, and Total then shows just the fee
    /// less the discount.
    /// </summary>
    public decimal Total => Math.Max(0, TotalItens + TaxaEntrega - Desconto);
    /// <summary>
    /// Only Finalizado and Cancelado count as closed. Every other status counts as open, including
    /// any status added to StatusPedido later.
    /// </summary>
    public bool EmAberto => Status is not (StatusPedido.Finalizado
        or StatusPedido.Cancelado);

    // Soma das quantidades dos itens não cancelados.
    public decimal QuantidadeTotal() => Itens
        .Where(i => i.Status != StatusItemPedido.Cancelado)
        .Sum(i => i.Quantidade);
    // Tempo desde a abertura (CriadoEm em UTC).
    public TimeSpan TempoPendente() => DateTime.UtcNow - CriadoEm;
}

// Item do pedido (uma linha da comanda).
public class PedidoItem
{
    public int Id { get; set; }
    public int PedidoId { get; set; }
    public Pedido? Pedido { get; set; }
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }

    public string Descricao { get; set; } = "";     // congelada do produto na criação
    public decimal Quantidade { get; set; }
    public decimal PrecoUnitario { get; set; }
    /// <summary>
    /// Stored, not computed. TotalItens reads this field, so it must be updated whenever quantity,
    /// price or status changes.
    /// </summary>
    public decimal Total { get; set; }
    public string? Observacao { get; set; }
    public SetorPreparo Setor { get; set; }

    public string Unidade { get; set; } = "UN";
    public StatusItemPedido Status { get; set; } = StatusItemPedido.Pendente;
    /// <summary>
    /// Defaults to UTC at construction, not local time.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;

    // Auditoria, envio/rodada, estação e quem do pedido.
    public int? UsuarioId { get; set; }            // quem lançou/liberou
    public DateTime? AtualizadoEm { get; set; }    // última vez que o item mudou
    public Guid? EnvioId { get; set; }             // envio (rodada) do item
    public int Sequencia { get; set; }             // número da rodada
    public int? PaiItemId { get; set; }            // item guia da rodada
    public int? EstacaoId { get; set; }            // estação para roteamento de impressão
    public int? Pessoa { get; set; }               // qual pessoa da mesa pediu

    // Quem e por quê cancelou.
    public string? MotivoCancelamento { get; set; }
    public int? CanceladoPorId { get; set; }

    // Curso do item e item em espera.
    public int? CursoId { get; set; }
    public bool EmEspera { get; set; }

    public bool ParaViagem { get; set; }
    public bool Incluso { get; set; }
    /// <summary>
    /// Cortesia and Incluso do not change TotalItens, which excludes only cancelled items. The
    /// item's Total must already reflect them.
    /// </summary>
    public bool Cortesia { get; set; }

    // Componentes do preço cobrado e origem do preço.
    public decimal PrecoTabela { get; set; }
    public decimal DescontoPromocao { get; set; }
    public decimal AcrescimoComplementos { get; set; }
    public OrigemPreco OrigemPreco { get; set; }
    public int? PromocaoId { get; set; }
    public int? CodigoId { get; set; }               // código que originou o item

    // Quantidade e valor já pagos do item.
    public decimal QuantidadePaga { get; set; }
    public decimal ValorPago { get; set; }

    // Etapas do preparo e entrega do item.
    public DateTime? LiberadoEm { get; set; }
    public DateTime? IniciadoEm { get; set; }
    public DateTime? ProntoEm { get; set; }
    public DateTime? EntregueEm { get; set; }

    public bool PerdaNoCancelamento { get; set; }

    public int? CouvertId { get; set; }

    public string? MedidasJson { get; set; }

    // Complementos do item.
    public List<PedidoItemComplemento> Complementos { get; set; } = [];
}

// Tipo do pedido; mesa = 2 nos dados legados.
public enum TipoPedido { Comanda = 1, Mesa = 2, Balcao, Delivery, Retirada, Totem, Web, Aplicativo }

// Fluxo do pedido; 6 e 7 encerram (índice de mesa aberta: status NOT IN (6, 7)).
public enum StatusPedido { Aberto = 1, EmPreparo, Pronto, SaiuParaEntrega, Entregue, Finalizado = 6, Cancelado = 7 }

// Ordem importa: Pendente < EmPreparo < PedidoPronto < Entregue (1 a 3 estão na fila do preparo).
public enum StatusItemPedido { Pendente = 1, EmPreparo = 2, PedidoPronto = 3, Entregue, Cancelado }

// Setor legado de preparo; 1 a 3 viraram as estações Cozinha, Bar e Padaria.
public enum SetorPreparo { Nenhum = 0, Cozinha = 1, Bar = 2, Padaria = 3, Balcao }
