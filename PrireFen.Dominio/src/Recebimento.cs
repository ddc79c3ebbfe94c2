/*
 * Payment record linking an amount to a customer and a user by id, with optional cash register,
 * return and receipt ids.
 */
namespace PrireFen.Dominio;

/// <summary>Pagamento de fiado — vai para o caixa como entrada.</summary>
public class Recebimento : Entidade
{
    public int ClienteId { get; set; }
    public Cliente? Cliente { get; set; }
    public decimal Valor { get; set; }
    /// <summary>
    /// Defaults to Dinheiro when no form is set.
    /// </summary>
    public FormaPagamento Forma { get; set; } = FormaPagamento.Dinheiro;
    public int? CaixaId { get; set; }
    public int UsuarioId { get; set; }
    public string? Observacao { get; set; }
    public int? DevolucaoId { get; set; }
    public int? ReciboId { get; set; }
    public bool Estornado { get; set; }
}
