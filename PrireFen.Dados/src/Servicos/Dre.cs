/*
 * Holds a DRE for the period from De to Ate as stored totals, margins and counters, plus its
 * display rows in Linhas; nothing here computes one total from another, so consistency depends on
 * whoever fills them.
 */
namespace PrireFen.Dados.Servicos;

/// <summary>Uma linha da DRE estruturada.</summary>
public class LinhaDre
{
    public string Descricao { get; init; } = "";
    public decimal Valor { get; init; }
    /// <summary>
    /// Nullable and settable after construction, unlike the other members, so it can be filled in
    /// or left empty once the row exists.
    /// </summary>
    public decimal? Percentual { get; set; }
    public int Nivel { get; init; }
    public bool Destaque { get; init; }
    /// <summary>Linha informativa, fora do cálculo oficial da DRE.</summary>
    public bool Informativa { get; init; }
}

public class Dre
{
    public DateOnly De { get; init; }
    public DateOnly Ate { get; init; }
    public decimal ReceitaBruta { get; init; }
    public decimal Deducoes { get; init; }
    public decimal ReceitaLiquida { get; init; }
    public decimal Cmv { get; init; }
    public decimal LucroBruto { get; init; }
    public decimal DespesasOperacionais { get; init; }
    public decimal ResultadoOperacional { get; init; }
    public decimal ResultadoFinanceiro { get; init; }
    public decimal NaoOperacional { get; init; }
    public decimal ResultadoAntesImpostos { get; init; }
    public decimal Impostos { get; init; }
    public decimal ResultadoLiquido { get; init; }
    public decimal MargemBruta { get; init; }
    public decimal MargemOperacional { get; init; }
    public decimal MargemLiquida { get; init; }
    public int Vendas { get; init; }
    public int ItensSemCusto { get; init; }
    public int LancamentosSemClassificacao { get; init; }
    public decimal ComprasMercadorias { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so callers can add rows directly.
    /// </summary>
    public List<LinhaDre> Linhas { get; init; } = [];
}
