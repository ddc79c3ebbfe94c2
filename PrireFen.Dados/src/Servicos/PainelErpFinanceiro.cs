/*
 * Bundles two PainelErpContas values, Pagar and Receber, with a PainelErpTitulo list into one
 * record.
 */
using System.Collections.Generic;

namespace PrireFen.Dados.Servicos
{
    public record PainelErpFinanceiro(PainelErpContas Pagar, PainelErpContas Receber, List<PainelErpTitulo> Titulos);
}
