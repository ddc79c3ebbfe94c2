using System.Collections.Generic;

namespace PrireFen.Dados.Servicos;

/// <summary>Opções de baixa de estoque pela gôndola e comanda do resto das Configurações.</summary>
public static class OpcoesSuprimentos
{
    /// <summary>Opções do grupo "Suprimentos": sem saldo em estoque na venda (aba Estoque).</summary>
    public static IReadOnlyList<OpcaoConfig> Itens { get; } =
    [
        new("estoque.permitir_negativo", "Vender sem saldo",
            "Sim: o produto sem saldo é vendido e o estoque fica negativo até a próxima entrada. " +
            "Não: a venda é barrada. Vale para produto com a política padrão; a ficha do produto " +
            "pode dizer outra coisa.",
            TipoOpcao.SimNao, "nao", "Estoque"),
    ];

}
