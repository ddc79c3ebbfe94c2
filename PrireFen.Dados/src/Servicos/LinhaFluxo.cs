using Microsoft.EntityFrameworkCore;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Uma linha do fluxo de caixa projetado. Consolida movimentos realizados
/// (contas a pagar/receber quitadas) com parcelas previstas (em aberto,
/// ainda não quitadas), na mesma unidade de tempo.
/// </summary>
public class LinhaFluxo
{
    /// <summary>
    /// Saldo is derived, but Acumulado is a plain setter, so whoever builds the rows must carry it.
    /// For example, a previous 100 plus a Saldo of −30 gives 70.
    /// </summary>
    public DateOnly Inicio { get; init; }
    public DateOnly Fim { get; init; }
    /// <summary>
    /// Starts empty, never null.
    /// </summary>
    public string Periodo { get; init; } = "";
    /// <summary>Entradas efetivas (receber quitado) no período.</summary>
    public decimal EntradasRealizadas { get; set; }
    /// <summary>Saídas efetivas (pagar quitado) no período.</summary>
    public decimal SaidasRealizadas { get; set; }
    /// <summary>Parcelas A RECEBER ainda em aberto no período.</summary>
    public decimal EntradasPrevistas { get; set; }
    /// <summary>Parcelas A PAGAR ainda em aberto no período.</summary>
    public decimal SaidasPrevistas { get; set; }
    /// <summary>Saldo do período = entradas − saídas (realizadas + previstas).</summary>
    public decimal Saldo => EntradasRealizadas - SaidasRealizadas + EntradasPrevistas - SaidasPrevistas;
    /// <summary>Saldo acumulado até o fim deste período (desde o início da projeção).</summary>
    public decimal Acumulado { get; set; }
    /// <summary>Período em que hoje cai (para destaque na interface).</summary>
    public bool Hoje { get; init; }
    /// <summary>Período inteiramente futuro (projeção pura, sem realizado).</summary>
    public bool Futuro { get; init; }
}
