namespace PrireFen.Dominio;

public class Categoria : Entidade
{
    /// <summary>
    /// Defaults to an empty string, never null, and ToString shows it as is.
    /// </summary>
    public string Nome { get; set; } = "";
    public decimal? MargemAlvo { get; set; }
    public decimal? MargemMinima { get; set; }
    /// <summary>Roteamento de preparo (restaurante).</summary>
    public DestinoPreparo DestinoPreparo { get; set; }
    public int? EstacaoId { get; set; }
    public int? CursoId { get; set; }
    public int? EmbalagemProdutoId { get; set; }
    public bool Ativo { get; set; } = true;
    public int Ordem { get; set; }
    public string? Cor { get; set; } // "#RRGGBB"

    // Janela de horário e dias da semana.
    public TimeOnly? HoraInicio { get; set; }
    public TimeOnly? HoraFim { get; set; }
    /// <summary>Bitmask dos dias da semana.</summary>
    public short? DiasSemana { get; set; }

    /// <summary>
    /// Starts as an empty list so products can be added without a null check.
    /// </summary>
    public List<Produto> Produtos { get; set; } = [];
    public override string ToString() => Nome;
}
