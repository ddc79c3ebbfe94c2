using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções da aba Plataforma e acesso das Configurações.</summary>
public static class OpcoesPlataforma
{
    /// <summary>Opções do grupo "Plataforma e acesso".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } = [];
}
