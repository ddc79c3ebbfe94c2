using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções de fluxo e impressão do caixa das Configurações.</summary>
public static class OpcoesVenda
{
    /// <summary>Opções do grupo "Caixa e venda".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } = [];
}
