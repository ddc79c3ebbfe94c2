/*
 * Financial title tied to a supplier or a customer, with numbered instalments that share a Grupo
 * and settlements listed in Baixas. Saldo and Vencido are recomputed from stored fields on every
 * read. ValorPago is stored and is not summed from Baixas here.
 */
namespace PrireFen.Dominio;

public class Titulo : Entidade
{
    public TipoTitulo Tipo { get; set; }
    public string? Documento { get; set; }

    public int? FornecedorId { get; set; }
    public Fornecedor? Fornecedor { get; set; }
    public int? ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public string? PessoaNome { get; set; }

    public int? PlanoContaId { get; set; }
    public PlanoConta? PlanoConta { get; set; }
    public int? CentroCustoId { get; set; }
    public CentroCusto? CentroCusto { get; set; }

    public DateOnly Emissao { get; set; }
    public DateOnly Vencimento { get; set; }
    public decimal Valor { get; set; }
    public decimal ValorPago { get; set; }
    public decimal JurosPagos { get; set; }
    public decimal DescontosConcedidos { get; set; }
    /// <summary>
    /// A cancelled title has no balance. Otherwise the balance is Valor minus ValorPago, floored at
    /// zero, and JurosPagos and DescontosConcedidos are ignored. For example, Valor 100 with
    /// ValorPago 30 gives 70, and ValorPago 120 gives 0.
    /// </summary>
    public decimal Saldo => Status == StatusTitulo.Cancelado ? 0 : Math.Max(0, Valor - ValorPago);
    public StatusTitulo Status { get; set; } = StatusTitulo.EmAberto;
    /// <summary>
    /// Overdue only when Saldo is positive and Vencimento is strictly before the machine's local
    /// date. So a title due today, a paid title or a cancelled title is never overdue.
    /// </summary>
    public bool Vencido => Saldo > 0 && Vencimento < DateOnly.FromDateTime(DateTime.Today);

    public string Descricao { get; set; } = "";
    public int Parcela { get; set; } = 1;
    public int TotalParcelas { get; set; } = 1;
    public Guid? Grupo { get; set; }        // amarra parcelas de um mesmo lançamento

    public int? VendaId { get; set; }
    public int? ContratoId { get; set; }
    public int? RenegociadoParaId { get; set; }
    public int? RecorrenciaId { get; set; }

    public DateOnly? Competencia { get; set; }
    public DateOnly? VencimentoOriginal { get; set; }
    public decimal MultaPercentual { get; set; }
    public decimal JurosMesPercentual { get; set; }
    public int CarenciaDias { get; set; }
    public string? Observacao { get; set; }
    public string Origem { get; set; } = "Manual";
    public int UsuarioId { get; set; }
    public DateTime? CanceladoEm { get; set; }
    public string? MotivoCancelamento { get; set; }

    public List<BaixaTitulo> Baixas { get; set; } = [];
}
