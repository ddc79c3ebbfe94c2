/*
 * Holds a Pendentes count, decimal totals, a nullable MaisAntigoUtc time and PerdasSobrasLmcMes in
 * one record.
 */
using System;

namespace PrireFen.Dados.Servicos
{
    public record PainelErpPosto(int Pendentes, decimal Litros, decimal Valor,
        DateTime? MaisAntigoUtc, decimal PerdasSobrasLmcMes);
}
