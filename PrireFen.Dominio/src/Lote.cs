/*
 * Batch of one product, linked by ProdutoId, with optional manufacturing and expiry dates. It
 * starts active, and DevolucaoItem can reference it through LoteId.
 */
namespace PrireFen.Dominio;

// Lote/validade do produto.
public class Lote : Entidade
{
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public string Numero { get; set; } = "";
    public DateOnly? Fabricacao { get; set; }
    public DateOnly? Validade { get; set; }
    public decimal Quantidade { get; set; }   // saldo atual do lote
    public bool Ativo { get; set; } = true;
}
