using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções de serviços e chamados.</summary>
public static class OpcoesServicos
{
    /// <summary>Opções do grupo "Serviços e chamados".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } = [];
}
