/*
 * Defines two finance entities: an account with a code, Natureza and GrupoDre, and a cost center;
 * each has an Ativo flag that starts true.
 */
namespace PrireFen.Dominio;

public class PlanoConta : Entidade
{
    public string Codigo { get; set; } = "";
    public string Nome { get; set; } = "";
    public NaturezaConta Natureza { get; set; }
    public GrupoDre GrupoDre { get; set; }
    public bool Ativo { get; set; } = true;
    /// <summary>
    /// Joins code and name with one space, so Codigo "1.01" and Nome "Caixa" give "1.01 Caixa".
    /// </summary>
    public override string ToString() => $"{Codigo} {Nome}";
}

public class CentroCusto : Entidade
{
    public string Nome { get; set; } = "";
    public bool Ativo { get; set; } = true;
    public override string ToString() => Nome;
}
