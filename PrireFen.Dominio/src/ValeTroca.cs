namespace PrireFen.Dominio;

public enum TipoVale
{
    Troca,
}

// Vale gerado em troca de devolução. Saldo é descontado no resgate.
public class ValeTroca : Entidade
{
    public string Codigo { get; set; } = "";
    public decimal Valor { get; set; }
    /// <summary>
    /// Valor is the issued amount and Saldo is what remains. Redeeming 30 from a 100 voucher leaves
    /// Saldo 70.
    /// </summary>
    public decimal Saldo { get; set; }
    public bool Ativo { get; set; } = true;
    public TipoVale Tipo { get; set; } = TipoVale.Troca;
    public int? ClienteId { get; set; }
    public DateOnly? ValidoAte { get; set; }    // null = vale sem vencimento
    public string? PinHash { get; set; }
    public string? DePara { get; set; }
    public DateTime? BloqueadoEm { get; set; }  // bloqueio manual do vale
}
