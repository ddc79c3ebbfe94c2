/*
 * Customer record kept as plain mutable properties on top of Entidade, with no behaviour beyond
 * ToString; nullable fields stay null until set.
 */
namespace PrireFen.Dominio;

public class Cliente : Entidade
{
    /// <summary>
    /// Starts empty rather than null, so ToString gives an empty string for a customer whose name
    /// was never set.
    /// </summary>
    public string Nome { get; set; } = "";
    /// <summary>
    /// New instances start active while Bloqueado starts false; the two flags are separate and
    /// nothing here keeps them in step.
    /// </summary>
    public bool Ativo { get; set; } = true;
    public string? Telefone { get; set; }
    public string? Documento { get; set; }
    public decimal LimiteFiado { get; set; }
    public string? Endereco { get; set; }
    public string? Bairro { get; set; }
    public string? Email { get; set; }

    public override string ToString() => Nome;

    public int? TabelaPrecoId { get; set; }
    public decimal? LimiteCredito { get; set; }
    public int? DiasAtrasoMax { get; set; }
    public bool Bloqueado { get; set; }
    public string? MotivoBloqueio { get; set; }
    public DateOnly? Nascimento { get; set; }
    public string? Numero { get; set; }
    public string? Complemento { get; set; }
    public string? Cep { get; set; }
    public string? Cidade { get; set; }
    public string? Uf { get; set; }
    public string? Observacao { get; set; }
    public string? TelefoneDigitos { get; set; }
    public DateTime? ClubeDesde { get; set; }
    public string? TermoClubeVersao { get; set; }
    public DateTime? MarketingEm { get; set; }
    public DateTime? MarketingRevogadoEm { get; set; }
    public DateTime? AnonimizadoEm { get; set; }
    public string? TamanhosJson { get; set; }
}
