using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções de catálogos: balança.</summary>
public static class OpcoesCatalogo
{
    /// <summary>Opções do grupo "Catálogos".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } =
    [
        new("balanca.prefixos", "Começo da etiqueta de balança",
            "Dois primeiros dígitos das etiquetas impressas pela balança, separados por vírgula. " +
            "24 é o código interno de produto e 25 o desconto por validade.",
            TipoOpcao.Texto, "20,21,22,23", "Balança") { Avancada = true },

    ];
}
