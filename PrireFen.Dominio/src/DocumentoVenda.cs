namespace PrireFen.Dominio;

// Tipo do documento de venda (orçamento, condicional...).
public enum TipoDocumento
{
}

// Documento de venda ainda não cobrado, travado pelo terminal que o está editando.
public class DocumentoVenda : Entidade
{
    public Guid Chave { get; set; }                     // idempotência
    public TipoDocumento Tipo { get; set; }
    public short Status { get; set; }                   // situação do documento
    public int? OrigemId { get; set; }                  // documento de onde este nasceu
    public int? VendaId { get; set; }                   // venda que cobrou o documento
    public string? Terminal { get; set; }
    public string? TravadoPor { get; set; }             // terminal que está com o documento aberto
    public string? Observacao { get; set; }
}

public class DocumentoVendaItem : Entidade
{
    public string Unidade { get; set; } = "";
    public decimal Quantidade { get; set; }
    public decimal QuantidadeVendida { get; set; }
    public decimal QuantidadeDevolvida { get; set; }
}
