/*
 * Supplier record kept as plain mutable properties on Entidade, with ToString returning Nome.
 */
namespace PrireFen.Dominio;

public class Fornecedor : Entidade
{
    public string Nome { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public string? Documento { get; set; }
    public string? Telefone { get; set; }
    public string? Contato { get; set; }

    public override string ToString() => Nome;

    public int? PrazoEntregaDias { get; set; }
    public decimal? PedidoMinimo { get; set; }
    /// <summary>
    /// Days combine by adding their bits: Monday plus Thursday is 2 + 16 = 18.
    /// </summary>
    public short? DiasVisita { get; set; } // bitmask: Dom=1,Seg=2,Ter=4,Qua=8,Qui=16,Sex=32,Sab=64
    public string? CondicaoPagamento { get; set; }
    public string? Email { get; set; }
    public string? Endereco { get; set; }
    public bool TrocaAceita { get; set; }
    public string? Observacao { get; set; }
}
