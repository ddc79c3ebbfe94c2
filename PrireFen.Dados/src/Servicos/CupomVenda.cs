/*
 * Positional record bundling a sale with its origin, int-keyed voucher codes and delivery fee.
 */
using System.Collections.Generic;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public record CupomVenda(Venda Venda, string Origem, IReadOnlyDictionary<int, string> CodigosVale, decimal TaxaEntrega);
