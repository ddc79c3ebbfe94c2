namespace PrireFen.Dominio;

// Marca do produto.
public class Marca : Entidade
{
    public string Nome { get; set; } = "";
    public bool Ativo { get; set; } = true;
}

/// <summary>
/// Season and year grouping for products. Lancamento and Fim are both optional.
/// </summary>
public class Colecao : Entidade
{
    public string Nome { get; set; } = "";
    public string? Estacao { get; set; }
    public int? Ano { get; set; }
    public DateOnly? Lancamento { get; set; }
    /// <summary>
    /// A null Fim leaves the collection with no end date.
    /// </summary>
    public DateOnly? Fim { get; set; }
    public bool Ativo { get; set; } = true;
}

// Família de produto: agrupador de catálogo.
public class FamiliaProduto : Entidade
{
    public string Nome { get; set; } = "";
    public bool SomaQuantidade { get; set; } = true;
}

// Eixo de uma grade de variantes — ex.: Cor, Tamanho.
public class GradeEixo : Entidade
{
    public string Nome { get; set; } = "";
    public List<GradeValor> Valores { get; set; } = [];
}

// Valor de um eixo — ex.: eixo Tamanho → P, M, G; eixo Cor → Azul, Branco.
public class GradeValor
{
    public int Id { get; set; }
    public int GradeEixoId { get; set; }
    public string Nome { get; set; } = "";
    /// <summary>
    /// Sets display order within an eixo, so P, M, G need not sort alphabetically.
    /// </summary>
    public int Ordem { get; set; }
}
