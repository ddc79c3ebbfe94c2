using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções da aba Caixa e movimento das Configurações.</summary>
public static class OpcoesDinheiro
{
    /// <summary>Opções do grupo "Dinheiro".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } = [];
}
