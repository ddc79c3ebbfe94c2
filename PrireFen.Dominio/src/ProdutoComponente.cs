namespace PrireFen.Dominio;

// Componentes de um produto.
public class ProdutoComponente
{
    public int Id { get; set; }
    public int ProdutoId { get; set; }
    public int ComponenteId { get; set; }
    public Produto? Componente { get; set; }   // nav property — preenchida só quando o serviço faz o Include
    /// <summary>
    /// With Quantidade 0.5, selling 4 of the parent uses 2 of the component.
    /// </summary>
    public decimal Quantidade { get; set; }    // unidades do componente por 1 unidade do pai
}

// Produtos relacionados a um produto.
public class ProdutoRelacionado
{
    public int Id { get; set; }
    public int ProdutoId { get; set; }        // produto-pai
    public int RelacionadoId { get; set; }    // produto relacionado
    public short Tipo { get; set; }
}
