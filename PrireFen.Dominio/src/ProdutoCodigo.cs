namespace PrireFen.Dominio;

/// <summary>
/// Tipo do código adicional. 1 a 3 são códigos de venda, únicos entre os produtos; 4 e 5 têm a menor
/// prioridade na leitura; 6 é o código do fornecedor, único só dentro dele.
/// </summary>
public enum TipoCodigoProduto { Ean = 1, CaixaInterno }

// Códigos adicionais do produto: EAN alternativo, código de fornecedor, etc.
public class ProdutoCodigo : Entidade
{
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public string Codigo { get; set; } = "";
    public TipoCodigoProduto Tipo { get; set; } = TipoCodigoProduto.Ean;
    /// <summary>
    /// A box code with Fator 12 counts as 12 stock units per box received or sold.
    /// </summary>
    public decimal Fator { get; set; } = 1m;   // unidades de estoque por código entregue
    public bool Venda { get; set; } = true;    // vale na venda/consulta
    public bool Compra { get; set; } = true;
    public bool Ativo { get; set; } = true;    // desativar sem apagar
    public string? Sigla { get; set; }
    public decimal? Preco { get; set; }
    public int? FornecedorId { get; set; }
}
