namespace PrireFen.Dominio;

// ---------- Grupos e opções de complemento ----------

public class GrupoComplemento : Entidade
{
    public string Nome { get; set; } = "";
    public TipoGrupoComplemento Tipo { get; set; }
    /// <summary>
    /// With Minimo 0 and Maximo 1, a new group is an optional single choice.
    /// </summary>
    public int Minimo { get; set; }
    public int Maximo { get; set; } = 1;
    public RegraPrecoGrupo RegraPreco { get; set; } = RegraPrecoGrupo.Soma;
    public bool Repetir { get; set; }
    /// <summary>
    /// How many picks in the group carry no charge. Default 0.
    /// </summary>
    public int Gratis { get; set; }
    public bool Ativo { get; set; } = true;

    public List<OpcaoComplemento> Opcoes { get; set; } = new();
}

public class OpcaoComplemento
{
    public int Id { get; set; }
    public int GrupoComplementoId { get; set; }
    public string Nome { get; set; } = "";
    public decimal Preco { get; set; }                    // adicional sobre o produto-corpo
    public int? ProdutoId { get; set; }                   // vira ingrediente de consumo
    /// <summary>
    /// Consumed only through ProdutoId, so without a product this quantity has nothing to draw
    /// from.
    /// </summary>
    public decimal QuantidadeConsumo { get; set; }
    public bool Padrao { get; set; }
    public bool Esgotada { get; set; }
    public bool Ativa { get; set; } = true;
    public int Ordem { get; set; }
}

// Liga o grupo ao produto (ou à categoria inteira).
public class ProdutoGrupo
{
    public int Id { get; set; }
    public int? ProdutoId { get; set; }
    /// <summary>
    /// Either field can point the group at a target. A product row narrows a category link.
    /// </summary>
    public int? CategoriaId { get; set; }
    public int GrupoComplementoId { get; set; }
    public int Ordem { get; set; }
}

// Grupo só de preço não baixa ingrediente do estoque.
public enum TipoGrupoComplemento { Preco }
