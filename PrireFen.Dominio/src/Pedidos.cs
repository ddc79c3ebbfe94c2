namespace PrireFen.Dominio;

// Snapshots de nome, preço e ingrediente de complemento: editar o catálogo depois não mexe em pedido antigo.

public class PedidoItemComplemento
{
    public int Id { get; set; }
    public int PedidoItemId { get; set; }
    public int? GrupoId { get; set; }
    public int? OpcaoId { get; set; }
    public int? ProdutoId { get; set; }
    public string Descricao { get; set; } = "";
    public decimal Quantidade { get; set; } = 1;
    public TipoGrupoComplemento Tipo { get; set; }
    /// <summary>
    /// Three thirds stored as 0.33 add up to 0.99, not 1.
    /// </summary>
    public decimal Fracao { get; set; } = 1;              // 1, 0,5 ou 0,33
    public decimal Preco { get; set; }
    /// <summary>
    /// Already converted when saved, so readers must not apply the option's conversion again.
    /// </summary>
    public decimal QuantidadeConsumo { get; set; }        // conversão já aplicada
}

public class TicketPreparo
{
    public int Id { get; set; }
    public int? PedidoId { get; set; }
    public TipoTicket Tipo { get; set; }
    public int? EstacaoId { get; set; }
    public string? Impressora { get; set; }               // null = terminal abre KDS, não imprime
    public string? Terminal { get; set; }
    public string Titulo { get; set; } = "";
    public string ConteudoJson { get; set; } = "{}";      // snapshot do que saiu no ticket
    public StatusTicket Status { get; set; } = StatusTicket.Pendente;
    /// <summary>
    /// Starts at 0. Erro holds the text of the latest failure.
    /// </summary>
    public int Tentativas { get; set; }
    public string? Erro { get; set; }
    /// <summary>
    /// Set in UTC when the object is built, so compare it only with other UTC times.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
    public DateTime? ImpressoEm { get; set; }
    public int? UsuarioId { get; set; }
}

// ---------- Pagamento de pedido ----------

// Mesmo papel do ReciboForma: uma linha por forma usada numa parcial; o saldo é o total menos isto
public class PedidoPagamento : Entidade
{
    public Guid Chave { get; set; }                        // idempotência
    public int PedidoId { get; set; }
    public int CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public FormaPagamento Forma { get; set; }
    public decimal Valor { get; set; }
    public decimal? ValorRecebido { get; set; }
    /// <summary>
    /// Same shape as ReciboForma: change = ValorRecebido − Valor when cash is overpaid.
    /// </summary>
    public decimal Troco { get; set; }
    /// <summary>
    /// Defaults to 1 for forms paid at once.
    /// </summary>
    public int Parcelas { get; set; } = 1;
    public string? Bandeira { get; set; }
    public string? Autorizacao { get; set; }
    public int? Pessoa { get; set; }
    public int? VendaId { get; set; }
    public decimal ValorEstornado { get; set; }            // dinheiro já recolhido na gaveta

    /// <summary>
    /// Each reversal keeps its own cash register, author and reason.
    /// </summary>
    public List<PedidoPagamentoEstorno> Estornos { get; set; } = new();
}

public class PedidoPagamentoEstorno : Entidade
{
    public int PedidoPagamentoId { get; set; }
    public int CaixaId { get; set; }                       // o caixa aberto quando o estorno saiu
    public decimal Valor { get; set; }
    public int? ValeTrocaId { get; set; }                  // estorno em vale ≠ dinheiro na gaveta
    public int UsuarioId { get; set; }
    public int? AutorizadoPorId { get; set; }
    public string Motivo { get; set; } = "";
}

// ---------- Couvert ----------

// Cobrança por pessoa na entrada, grudada na conta da mesa e substituída a cada rodízio.
public class Couvert : Entidade
{
    public string Nome { get; set; } = "";
    public int ProdutoId { get; set; }                    // lança como item do pedido, somando à comanda
    /// <summary>
    /// Reference value only. The charge reaches the bill as an item of ProdutoId.
    /// </summary>
    public decimal Valor { get; set; }                    // referência do cadastro
    /// <summary>
    /// True by default, so a new cover charge is added when a bill opens.
    /// </summary>
    public bool Automatico { get; set; } = true;          // lança na abertura da conta
    public short? DiasSemana { get; set; }
    public TimeOnly? HoraInicio { get; set; }
    public TimeOnly? HoraFim { get; set; }
    public int? AmbienteId { get; set; }
    public bool Ativo { get; set; } = true;
}

// ---------- Solicitação da mesa ----------

// Garçom chamado pelo cliente na mesa. Aberta vira notificação do POS e do telefone, fecha ao atender com o atendente e o tempo de resposta.
public class SolicitacaoMesa : Entidade
{
    public Guid Chave { get; set; }                       // idempotência: reenvio do celular não duplica
    public int MesaId { get; set; }
    public string? Apelido { get; set; }                  // nome que o cliente deu na sessão
    public int? PedidoId { get; set; }
    public StatusSolicitacaoMesa Status { get; set; } = StatusSolicitacaoMesa.Pendente;
    /// <summary>
    /// An empty array is a valid request, such as asking only for the bill.
    /// </summary>
    public string ItensJson { get; set; } = "[]";         // o que o cliente marcou: pode ser nada, "só a conta"
    public int? RespondidaPorId { get; set; }
    public string? Motivo { get; set; }                   // motivo da recusa, se for o caso
}

public enum StatusSolicitacaoMesa { Pendente }
