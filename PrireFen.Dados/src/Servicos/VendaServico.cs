using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Quando o total de hoje não bate com o que foi mostrado.
/// </summary>
public sealed class PrecoMudouException(string m, decimal totalNovo, ResultadoPreco preco)
	: RegraNegocioException(m)
{
	/// <summary>
	/// The recomputed total and its pricing travel with the exception, so the caller can set them
	/// against the total that was shown.
	/// </summary>
	public decimal TotalNovo { get; } = totalNovo;
	public ResultadoPreco Preco { get; } = preco;
}

/// <summary>A venda já estava cancelada quando o pagamento chegou.</summary>
public sealed class VendaCanceladaException(Venda venda) : RegraNegocioException("Venda está cancelada no banco.")
{
	public Venda Venda { get; } = venda;
}
