using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O que a devolução gravou: a devolução principal, o vale-troca gerado e, quando a operação foi
/// repartida, o abatimento no fiado.
/// </summary>
public sealed record ResultadoDevolucao(Devolucao Devolucao, ValeTroca? Vale, Devolucao? Abatimento)
{
    /// <summary>Valor da devolução somado ao do abatimento, quando houver.</summary>
    public decimal ValorTotal => Devolucao.Valor + (Abatimento?.Valor ?? 0);
}
