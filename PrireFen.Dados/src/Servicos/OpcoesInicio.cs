using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções da aba Início das Configurações.</summary>
public static class OpcoesInicio
{
    /// <summary>Opções do grupo "Atalhos principais" da aba Início.</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } = [];
}
