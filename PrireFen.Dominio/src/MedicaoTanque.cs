namespace PrireFen.Dominio;

// Tanque de combustível.
public class Tanque : Entidade
{
    public int Numero { get; set; }       // único
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public decimal Capacidade { get; set; }
    public bool Ativo { get; set; } = true;
    public bool Eletrico { get; set; }     // tem medidor eletrônico de nível
    public bool Excluido { get; set; }
}

// Medição de tanque na abertura ou no fechamento.
public class MedicaoTanque : Entidade
{
    public int TanqueId { get; set; }
    public Tanque? Tanque { get; set; }
    public DateOnly Data { get; set; }
    /// <summary>
    /// Together with TanqueId and Data, distinguishes the opening reading from the closing reading
    /// of the same day.
    /// </summary>
    public MomentoMedicao Momento { get; set; }
    public decimal Volume { get; set; }
    public int UsuarioId { get; set; }
    public string? Observacao { get; set; }
}
