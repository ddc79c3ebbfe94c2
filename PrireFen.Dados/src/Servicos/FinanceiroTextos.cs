/*
 * Turns the financial enums into Portuguese display labels and tells which nature, revenue or
 * expense, a DRE group has. Each method is a standalone switch or conditional with no shared
 * state, and values they don't list get a fallback label instead of an exception.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Textos legíveis dos enums financeiros (telas, Excel e relatórios sem repetir o switch).</summary>
public static class FinanceiroTextos
{
    /// <summary>
    /// Any group not listed falls back to the enum member's own name.
    /// </summary>
    public static string Grupo(GrupoDre g) => g switch
    {
        GrupoDre.ReceitaBruta => "Receita bruta",
        GrupoDre.Deducoes => "Deduções da receita",
        GrupoDre.Cmv => "Custo das mercadorias (CMV)",
        GrupoDre.DespesaOperacional => "Despesas operacionais",
        GrupoDre.ReceitaFinanceira => "Receitas financeiras",
        GrupoDre.DespesaFinanceira => "Despesas financeiras",
        GrupoDre.ImpostoLucro => "Impostos sobre o lucro",
        GrupoDre.NaoOperacional => "Não operacional",
        _ => g.ToString()
    };

    /// <summary>
    /// Any value other than Receita shows as "Despesa".
    /// </summary>
    public static string Natureza(NaturezaConta n) => n == NaturezaConta.Receita ? "Receita" : "Despesa";

    /// <summary>
    /// Account types not listed show as "Outro".
    /// </summary>
    public static string TipoConta(TipoContaFinanceira t) => t switch
    {
        TipoContaFinanceira.Caixa => "Caixa",
        TipoContaFinanceira.ContaCorrente => "Conta corrente",
        TipoContaFinanceira.Poupanca => "Poupança",
        TipoContaFinanceira.Cartao => "Cartão",
        TipoContaFinanceira.Cofre => "Cofre",
        _ => "Outro"
    };

    /// <summary>
    /// The quitado label depends on the title type: a Pagar title shows "Pago" and any other shows
    /// "Recebido". Any status not listed, not only a cancelled one, shows "Cancelado".
    /// </summary>
    public static string Status(StatusTitulo s, TipoTitulo tipo) => s switch
    {
        StatusTitulo.EmAberto => "Em aberto",
        StatusTitulo.Parcial => "Parcial",
        StatusTitulo.Quitado => tipo == TipoTitulo.Pagar ? "Pago" : "Recebido",
        _ => "Cancelado"
    };

    /// <summary>
    /// Any type other than Pagar is labelled as a receivable.
    /// </summary>
    public static string Tipo(TipoTitulo t) => t == TipoTitulo.Pagar ? "Conta a pagar" : "Conta a receber";

    /// <summary>Natureza (débito/crédito) de um grupo da DRE; <c>null</c> = não operacional (fora do resultado).</summary>
    public static NaturezaConta? NaturezaDoGrupo(GrupoDre g) => g switch
    {
        GrupoDre.ReceitaBruta or GrupoDre.ReceitaFinanceira => NaturezaConta.Receita,
        GrupoDre.NaoOperacional => null,
        _ => NaturezaConta.Despesa
    };
}
