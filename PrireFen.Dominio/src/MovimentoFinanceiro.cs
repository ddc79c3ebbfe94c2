/*
 * Single entry on a ContaFinanceira, optionally classified by PlanoConta and cost centre.
 * Conciliado and ConciliadoEm record bank reconciliation, and UsuarioId records who made the
 * entry.
 */
namespace PrireFen.Dominio;

public class MovimentoFinanceiro : Entidade
{
    public int ContaFinanceiraId { get; set; }
    public ContaFinanceira? ContaFinanceira { get; set; }
    public DateOnly Data { get; set; }
    public TipoMovimentoFinanceiro Tipo { get; set; }
    public decimal Valor { get; set; }
    public int? PlanoContaId { get; set; }
    public PlanoConta? PlanoConta { get; set; }
    public int? CentroCustoId { get; set; }
    public string Descricao { get; set; } = "";
    /// <summary>
    /// Optional link to the BaixaTitulo tied to this entry; it stays null for entries with no
    /// settlement.
    /// </summary>
    public int? BaixaTituloId { get; set; }

    // Uma transferência, um par de movimentos.
    public Guid? Transferencia { get; set; }
    public bool Conciliado { get; set; }
    public DateTime? ConciliadoEm { get; set; }
    public string? IdExtrato { get; set; }        // OFX manda FITID idempotente
    public int UsuarioId { get; set; }
}
