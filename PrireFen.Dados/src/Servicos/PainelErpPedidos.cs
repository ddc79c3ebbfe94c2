using System;

namespace PrireFen.Dados.Servicos
{
    /// <summary>
    /// Resumo dos pedidos pendentes de atendimento. Agnostico de framework: sem ORM, sem DataTable, sem
    /// controle. Segrega por Modalidade.
    /// </summary>
    public record PainelErpPedidos(int Abertos, decimal Valor, int ComandasMesas, int Delivery,
        int BalcaoTotem, int Prontos, int AguardandoPagamento, DateTime? MaisAntigoUtc);
}
