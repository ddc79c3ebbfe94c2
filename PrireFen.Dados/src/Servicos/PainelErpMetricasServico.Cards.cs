using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Card do painel ERP: perdas (<see cref="PainelErpPerdas"/>).</summary>
public record PainelErpPerdaMotivo(MotivoMovimento Motivo, string Nome, decimal Valor, int Lancamentos);

/// <summary>
/// Loss totals for the ERP card: entry count and amount, with PorMotivo giving the same figures per
/// reason. The record does not check that the per-reason figures add up to the totals.
/// </summary>
public record PainelErpPerdas(int Lancamentos, decimal Valor, List<PainelErpPerdaMotivo> PorMotivo);

/// <summary>Agregado do ERP com partes opcionais e lista <see cref="Falhas"/> (cards/secĂ§Ă”es que falharam).</summary>
public record PainelErp(
    PainelErpFinanceiro Financeiro,
    PainelErpLotes Lotes,
    PainelErpPerdas Perdas,
    PainelErpPedidos Pedidos,
    PainelErpPosto Posto)
{
    /// <summary>Cards ou seĂ§Ă”es do ERP que lanĂ§aram exceĂ§ĂŁo; o resto do payload permanece.</summary>
    public IReadOnlyList<PainelErpFalha> Falhas { get; init; } = Array.Empty<PainelErpFalha>();
}

/// <summary>Falha de um card/seĂ§ĂŁo do ERP, para a UI avisar sem "parece correto a zero".</summary>
public record PainelErpFalha(string Modulo, string? Secao, Exception Erro);
