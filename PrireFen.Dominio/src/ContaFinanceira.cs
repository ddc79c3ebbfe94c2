/*
 * Financial account with an opening balance dated by DataSaldoInicial. MovimentoFinanceiro and
 * BaixaTitulo refer to it by ContaFinanceiraId, and ToString shows its Nome.
 */
namespace PrireFen.Dominio;

public class ContaFinanceira : Entidade
{
    public string Nome { get; set; } = "";
    public TipoContaFinanceira Tipo { get; set; } = TipoContaFinanceira.ContaCorrente;
    public string? Banco { get; set; }
    public string? Agencia { get; set; }
    public string? Numero { get; set; }
    public decimal SaldoInicial { get; set; }
    public DateOnly DataSaldoInicial { get; set; }
    public bool Ativo { get; set; } = true;

    public override string ToString() => Nome;
}
