/*
 * Serial-number tracking, one record per unit of a product, starting EmStoque. Each unit can link
 * to a sale item, an entry-note item or a document item, and can carry a warranty end date.
 */
namespace PrireFen.Dominio;

public enum StatusSerie { EmEstoque, Comprado }

// Número de série, um por unidade.
public class ProdutoSerie : Entidade
{
    public int ProdutoId { get; set; }
    public string Numero { get; set; } = "";
    public StatusSerie Status { get; set; } = StatusSerie.EmEstoque;
    public int? VendaItemId { get; set; }
    public int? NotaEntradaItemId { get; set; }
    public int? DocumentoItemId { get; set; }
    public DateOnly? GarantiaAte { get; set; }
}
