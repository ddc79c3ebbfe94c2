namespace PrireFen.Dominio;

// Situação da venda: nasce concluída e só muda no cancelamento.
public enum StatusVenda
{
    Concluida,
    Cancelada,
}

// Perfil da frente que fechou a venda.
public enum ModoVenda
{
    Normal,
}

public class Venda : Entidade
{
    public int CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public int? ClienteId { get; set; }
    public string? Cliente { get; set; }               // nome do cliente na venda (até 100)

    public decimal Subtotal { get; set; }              // itens + taxa de entrega
    public decimal Desconto { get; set; }
    public decimal Total { get; set; }                 // subtotal - desconto
    public decimal TaxaEntrega { get; set; }
    public decimal ValorServico { get; set; }          // taxa de serviço cobrada junto
    public decimal TotalSemServico => Total - ValorServico;

    // Forma principal (o maior pagamento); a venda antiga sem pagamentos só tem esta.
    public FormaPagamento FormaPagamento { get; set; }
    public decimal? ValorRecebido { get; set; }        // dinheiro entregue, null sem dinheiro
    public decimal Troco { get; set; }

    public StatusVenda Status { get; set; } = StatusVenda.Concluida;
    public DateTime? CanceladaEm { get; set; }
    public int? UsuarioCancelamentoId { get; set; }
    public string? MotivoCancelamento { get; set; }

    // Idempotência: a mesma requisição não gera duas vendas.
    public Guid Chave { get; set; } = Guid.NewGuid();
    public string? HashConteudo { get; set; }
    public ModoVenda Modo { get; set; }
    public DateTime? FeitaNoTerminalEm { get; set; }   // hora da venda no terminal (contingência)
    public bool Tardia { get; set; }
    public string? NumeroLocal { get; set; }           // mesa ou comanda
    public string? Observacao { get; set; }

    public int? VendedorId { get; set; }
    public int? TabelaPrecoId { get; set; }
    public int? PedidoId { get; set; }
    public int? DocumentoId { get; set; }
    public int? OrdemServicoId { get; set; }
    public int? AgendamentoId { get; set; }

    public List<VendaItem> Itens { get; set; } = [];
    public List<VendaPagamento> Pagamentos { get; set; } = [];
    public List<VendaPedido> PedidosCobrados { get; set; } = [];
}

public class VendaItem
{
    public int Id { get; set; }
    public int VendaId { get; set; }
    public Venda? Venda { get; set; }
    public int ProdutoId { get; set; }
    public string Descricao { get; set; } = "";
    public string Unidade { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal PrecoUnitario { get; set; }
    public decimal Total { get; set; }
    public decimal? CustoUnitario { get; set; }        // null no item avulso

    // Preço de tabela e descontos que levaram ao preço cobrado.
    public decimal PrecoTabela { get; set; }
    public decimal Desconto { get; set; }
    public decimal DescontoPromocao { get; set; }
    public OrigemPreco OrigemPreco { get; set; }
    public int? PromocaoId { get; set; }
    public int? EtiquetaRebaixaId { get; set; }

    // Código lido e embalagem: quantas unidades e qual sigla foram vendidas.
    public int? CodigoId { get; set; }
    public decimal? QuantidadeVendida { get; set; }
    public string? UnidadeVendida { get; set; }

    public int? VendedorId { get; set; }
    public string? Observacao { get; set; }
    public bool ParaViagem { get; set; }
    public string? MedidasJson { get; set; }

    public int? PedidoItemId { get; set; }
    public int? DocumentoItemId { get; set; }
    public int? OrdemServicoItemId { get; set; }

    public StatusEntregaItem Entrega { get; set; }
    public decimal SaldoEntregar { get; set; }         // quanto ainda falta entregar
}
