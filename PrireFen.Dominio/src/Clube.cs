namespace PrireFen.Dominio;

// ---------- Tabelas de preço ----------

public enum ModoTabelaPreco { }

/// <summary>De onde veio o preço unitário cobrado na linha.</summary>
public enum OrigemPreco { Normal, Manual, TotalFixo, Codigo, EtiquetaRebaixa, Congelado }

public class TabelaPreco : Entidade
{
    public string Nome { get; set; } = "";
    public ModoTabelaPreco Modo { get; set; }
    /// <summary>
    /// Default 0, so a table in another mode or with no percentage set leaves prices unchanged.
    /// </summary>
    public decimal Percentual { get; set; }                // desconto/acréscimo para o modo Percentual
    public decimal? Arredondar { get; set; }               // 0,50, 1, 5 -> arredonda o preço final

    // Condições automáticas: sem elas a tabela fica disponível para escolher à mão.
    public DateOnly? Inicio { get; set; }
    public DateOnly? Fim { get; set; }
    public FormaPagamento? Forma { get; set; }
    public short? DiasSemana { get; set; }
    public TimeOnly? HoraInicio { get; set; }
    public TimeOnly? HoraFim { get; set; }
    public int? AmbienteId { get; set; }
    /// <summary>
    /// True by default, so a new table stacks with promotions until this is switched off.
    /// </summary>
    public bool CombinaPromocao { get; set; } = true;      // pode ser somada com promoções
    public bool Substitui { get; set; }                    // alimenta o preço base (troca de tabela)
    public bool Ativa { get; set; } = true;

    public List<TabelaPrecoItem> Itens { get; set; } = new();
}

public class TabelaPrecoItem
{
    public int Id { get; set; }
    public int TabelaPrecoId { get; set; }
    public int ProdutoId { get; set; }
    public decimal Preco { get; set; }
}

// Última chance entre os caminhos de preço: quantidade mínima -> preço unitário cheio.
// Produto específico tem prioridade sobre família. Usada em pesável também.
public class FaixaQuantidade
{
    public int Id { get; set; }
    public int? ProdutoId { get; set; }
    public int? FamiliaId { get; set; }
    public decimal QuantidadeMinima { get; set; }
    public decimal? Preco { get; set; }       // preço unitário cheio
    public decimal? Percentual { get; set; }  // desconto sobre o preço apurado
}

// ---------- Promoções de intenção ----------

public enum TipoPromocao { }

// Papel do alvo na promoção.
public enum PapelAlvo { Gatilho }

public class Promocao : Entidade
{
    public string Nome { get; set; } = "";
    public TipoPromocao Tipo { get; set; }
    public DateTime Inicio { get; set; }
    public DateTime? Fim { get; set; }
    public short? DiasSemana { get; set; }
    public TimeOnly? HoraInicio { get; set; }
    public TimeOnly? HoraFim { get; set; }
    public bool SomenteClube { get; set; }
    public bool SomenteAniversariante { get; set; }   // no dia do aniversário (PDV e cardápio)
    public int? TabelaPrecoId { get; set; }

    /// <summary>Bitmask de CanalVenda; null = todos os canais.</summary>
    public short? Canais { get; set; }
    public FormaPagamento? Forma { get; set; }

    /// <summary>
    /// Default 1: a quantity promotion fires from a single unit unless raised.
    /// </summary>
    public decimal QuantidadeGatilho { get; set; } = 1;   // qtd do gatilho nas promoções de quantidade
    public decimal QuantidadeBeneficio { get; set; }      // "compre 2 pague 1"
    /// <summary>
    /// With a trigger of 2, five units hold two full multiples. With Repetir on, the benefit
    /// applies twice; with it off, once.
    /// </summary>
    public bool Repetir { get; set; } = true;             // repete o benefício por múltiplos
    public decimal? Valor { get; set; }
    public decimal? Percentual { get; set; }
    public decimal? ValorMinimo { get; set; }

    public bool Acumula { get; set; }                     // combina com outras em vez de competir
    public int Prioridade { get; set; }

    public decimal? LimitePorVenda { get; set; }
    public decimal? LimiteTotal { get; set; }             // null = ilimitado
    /// <summary>
    /// Uses the same decimal unit as LimitePorVenda and LimiteTotal, so fractional quantities also
    /// count toward the limits.
    /// </summary>
    public decimal QuantidadeUsada { get; set; }
    public bool Ativa { get; set; } = true;

    // Auditoria
    public int UsuarioId { get; set; }

    public List<PromocaoAlvo> Alvos { get; set; } = new();
}

public class PromocaoAlvo
{
    public int Id { get; set; }
    public int PromocaoId { get; set; }
    public int? ProdutoId { get; set; }
    public int? CategoriaId { get; set; }
    public int? FamiliaId { get; set; }
    public int? MarcaId { get; set; }
    public int? ColecaoId { get; set; }
    /// <summary>
    /// A target added without a role counts as a trigger.
    /// </summary>
    public PapelAlvo Papel { get; set; } = PapelAlvo.Gatilho;
}

// ---------- Lote de preço ----------

public enum StatusAgendaPreco { Rascunho }

public class LotePreco : Entidade
{
    public string Nome { get; set; } = "";
    public StatusAgendaPreco Status { get; set; } = StatusAgendaPreco.Rascunho;
    public DateTime? VigenteEm { get; set; }       // null = aplica ao confirmar
    public DateTime? AplicadoEm { get; set; }
    public int UsuarioId { get; set; }
    public int? NotaEntradaId { get; set; }        // lote = sugestão a partir da nota

    public List<LotePrecoItem> Itens { get; set; } = new();
}

public class LotePrecoItem
{
    public int Id { get; set; }
    public int LotePrecoId { get; set; }
    public int ProdutoId { get; set; }
    public Produto Produto { get; set; } = null!;
    public decimal PrecoAnterior { get; set; }
    public decimal PrecoNovo { get; set; }
    public decimal? CustoAnterior { get; set; }
    public decimal? CustoNovo { get; set; }
    public bool Ignorado { get; set; }
}

// ---------- Etiquetas pendentes ----------

public enum MotivoEtiqueta { }

public class EtiquetaPendente
{
    public int Id { get; set; }
    public int ProdutoId { get; set; }
    public Produto Produto { get; set; } = null!;
    public MotivoEtiqueta Motivo { get; set; }
    public decimal Preco { get; set; }
    /// <summary>
    /// Set in UTC when the object is built, so compare it only with other UTC times.
    /// </summary>
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
    public DateTime? ImpressaEm { get; set; }
    public int? ImpressaPorId { get; set; }
    /// <summary>
    /// Printing and placing are separate steps, each with its own time and user, so a printed label
    /// can still be unplaced.
    /// </summary>
    public DateTime? ColocadaEm { get; set; }
    public int? ColocadaPorId { get; set; }
    public bool Cancelada { get; set; }
}

// ---------- Rebaixa de vencimento ----------

public class EtiquetaRebaixa : Entidade
{
    public int ProdutoId { get; set; }
    public int? LoteId { get; set; }
    public decimal Preco { get; set; }
    public decimal Quantidade { get; set; }
    /// <summary>
    /// Remaining units are Quantidade minus this, e.g. 10 − 4 = 6.
    /// </summary>
    public decimal QuantidadeUsada { get; set; }
    public DateOnly ValidaAte { get; set; }
    public int UsuarioId { get; set; }
    public int? AutorizadoPorId { get; set; }
    public string Codigo { get; set; } = "";   // código de barras 2000001PPPPP
    public bool Ativa { get; set; } = true;
}

// ---------- Fidelidade (saldo em reais) ----------

// Tipo 1 é o crédito, o lote que entra; o índice ux_fidelidade_credito_venda usa esse número.
public enum TipoFidelidade { }

public class FidelidadeMovimento : Entidade
{
    public int ClienteId { get; set; }
    public TipoFidelidade Tipo { get; set; }
    /// <summary>
    /// The sign carries the direction. Credits are positive, and anything leaving the balance is
    /// negative.
    /// </summary>
    public decimal Valor { get; set; }                    // + entra / - sai
    /// <summary>
    /// FIFO example: lots of 10.00 then 20.00 and a 15.00 debit leave the first lot at 0 and the
    /// second at 15.00.
    /// </summary>
    public decimal SaldoLote { get; set; }                // restante de um lote de Credito (FIFO)
    public DateTime? LiberadoEm { get; set; }             // carência cumprida
    public DateOnly? ExpiraEm { get; set; }
    public int? VendaId { get; set; }
    public int? DevolucaoId { get; set; }
    public string? Motivo { get; set; }
    public int? UsuarioId { get; set; }
}
