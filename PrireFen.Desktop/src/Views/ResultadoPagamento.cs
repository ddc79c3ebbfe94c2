/*
 * Pairs a list of new payments with one Cliente as a single result.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using System.Collections.Generic;

namespace PrireFen.Desktop.Views
{
    /// <summary>
    /// Record equality compares the Pagamentos list by reference, not by its items.
    /// </summary>
    public record ResultadoPagamento(List<PagamentoNovo> Pagamentos, Cliente ClienteFiado);
}
