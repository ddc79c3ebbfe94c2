using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções de preços e custos.</summary>
public static class OpcoesPrecos
{
    /// <summary>Opções do grupo "Preços e custos".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } = [];
}
