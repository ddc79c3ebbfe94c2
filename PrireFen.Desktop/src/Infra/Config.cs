using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Infra;

/// <summary>Configurações da loja lidas pelas telas de pedidos.</summary>
public static class Config
{
    /// <summary>
    /// Taxa de entrega sugerida no delivery novo, lida a cada uso; sem valor gravado (ou
    /// ilegível), 0.
    /// </summary>
    public static decimal Taxa => Math.Max(0m, PdvRegras.LerDecimal(new ConfiguracaoServico().Obter("pedidos.taxa_entrega")) ?? 0m);
}
