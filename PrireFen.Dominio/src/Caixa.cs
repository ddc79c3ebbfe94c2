namespace PrireFen.Dominio;

// Sessão de caixa de um terminal: da abertura (troco inicial) ao fechamento (contagem).
public class Caixa : Entidade
{
    public string Terminal { get; set; } = "";
    public decimal ValorAbertura { get; set; }          // troco inicial
    public int UsuarioAberturaId { get; set; }
    public Usuario? UsuarioAbertura { get; set; }
    public int? UsuarioAtualId { get; set; }            // operador que está no caixa agora

    public DateTime? FechadoEm { get; set; }
    public int? UsuarioFechamentoId { get; set; }
    public Usuario? UsuarioFechamento { get; set; }
    public decimal? ValorEsperado { get; set; }         // gravado no fechamento
    public decimal? ValorContado { get; set; }
    public string? Observacao { get; set; }
    public decimal? TrocoProximo { get; set; }          // troco deixado p/ o turno seguinte

    public DateTime? SuspensoEm { get; set; }
    public bool Compartilhado { get; set; }

    // Conferência do fechamento pelo gerente.
    public DateTime? ConferidoEm { get; set; }
    public int? ConferidoPorId { get; set; }
    public string? JustificativaConferencia { get; set; }

    public List<Venda> Vendas { get; set; } = [];

    public bool Aberto => FechadoEm == null;
    public bool Suspenso => SuspensoEm != null;
    public decimal? Diferenca => ValorContado - ValorEsperado;   // sobra (+) ou falta (-)
}

public enum TipoLancamentoCaixa
{
    Suprimento,
    Sangria,
}

public enum CategoriaLancamentoCaixa
{
    Outros,
}

// Entrada (suprimento) ou retirada (sangria) de valores no caixa.
public class LancamentoCaixa : Entidade
{
    public int CaixaId { get; set; }
    public TipoLancamentoCaixa Tipo { get; set; }
    public CategoriaLancamentoCaixa Categoria { get; set; } = CategoriaLancamentoCaixa.Outros;
    public FormaPagamento Forma { get; set; } = FormaPagamento.Dinheiro;
    public decimal Valor { get; set; }
    public string? Descricao { get; set; }
    public int UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    public int? AutorizadoPorId { get; set; }
    public Guid? Chave { get; set; }                    // idempotência
    public int? ViagemId { get; set; }                  // acerto do entregador

    // Sangria em envelope: quem recebeu no cofre, quando e quanto.
    public string? Envelope { get; set; }
    public DateTime? RecebidoEm { get; set; }
    public int? RecebidoPorId { get; set; }
    public decimal? ValorRecebidoCofre { get; set; }
}
