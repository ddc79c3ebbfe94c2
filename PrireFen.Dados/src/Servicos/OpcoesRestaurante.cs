using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções da aba Restaurante e mesas das Configurações.</summary>
public static class OpcoesRestaurante
{
    /// <summary>Opções do grupo "Restaurante e mesas".</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } =
    [
        new("pedidos.taxa_servico.mesa", "Taxa de serviço na mesa (%)",
            "Percentual sugerido na conta da mesa; o cliente pode pedir para tirar. 0 = sem taxa.",
            TipoOpcao.Decimal, "0", "Mesas e pedidos"),

        new("pedidos.taxa_servico.comanda", "Taxa de serviço na comanda (%)",
            "Percentual sugerido na conta da comanda; o cliente pode pedir para tirar. 0 = sem taxa.",
            TipoOpcao.Decimal, "0", "Mesas e pedidos"),

        new("pedidos.taxa_servico.couvert", "Taxa de serviço sobre o couvert",
            "Sim: o couvert entra na conta da taxa de serviço.", TipoOpcao.SimNao, "nao",
            "Mesas e pedidos") { Avancada = true },
    ];
}
