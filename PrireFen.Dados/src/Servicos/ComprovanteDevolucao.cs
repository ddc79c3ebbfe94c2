using System.Collections.Generic;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Parametros do comprovante de devolução.
/// </summary>
public record ComprovanteDevolucao(
  Devolucao Devolucao,
  Venda Venda,
  ValeTroca? Vale,
  string? Usuario,
  string? Supervisor,
  List<(string Codigo, string Produto, decimal Qtd, decimal ValorUn, bool Retorno)> Itens,
  Devolucao? Abatimento = null)
{
  /// <summary>
  /// Valor da devolução somado ao valor do abatimento, quando houver.
  /// </summary>
  public decimal ValorTotal => Devolucao.Valor + (Abatimento?.Valor ?? 0);
}
