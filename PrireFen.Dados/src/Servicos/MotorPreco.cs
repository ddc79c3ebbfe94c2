using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O motor: dados (carregados) + linhas → preços. Função pura: nunca lança por
/// datas e faixas; lança RegraNegocioException só por item inválido.
/// </summary>
public static class MotorPreco
{
	/// <summary>
	/// Precifica cada linha e totaliza – sem lançar por datas ou faixas.
	/// </summary>
	/// <param name="d">Dados já carregados e materializados.</param>
	/// <param name="linhas">Um item por linha do cupom/venda.</param>
	/// <param name="c">Contexto temporal e explicativo.</param>
	/// <returns>Linhas precificadas, total e avisos.</returns>
	public static ResultadoPreco Calcular(
		DadosPreco d, IReadOnlyList<LinhaPreco> linhas, ContextoPreco c)
	{
		var out_ = new List<LinhaPrecificada>(linhas.Count);
		decimal desconto = 0;
		foreach (var l in linhas)
		{
			// Zero is refused too, since a fixed total is divided by this quantity.
			if (l.Quantidade <= 0)
				throw new RegraNegocioException("Há item com quantidade inválida.");
			// Nulls pass these checks, as a comparison with null is false.
			if (l.PrecoInformado < 0 || l.TotalFixo < 0 || l.DescontoManual < 0
				|| l.AcrescimoUnitario < 0 || l.PrecoCongelado < 0
				|| l.DescontoPromocaoCongelado < 0)
				throw new RegraNegocioException("Há item com preço inválido.");
			if (!d.Produtos.TryGetValue(l.ProdutoId, out var p))
				throw new RegraNegocioException("Produto não encontrado.");
			decimal normal = p.PrecoVenda;
			var (bruto, origem) = Unitario(d, l, p, normal);
			var unit = bruto + l.AcrescimoUnitario;
			// Rounds to even: 3 × 1.335 = 4.005 gives 4.00.
			var total = Math.Round(l.TotalFixo ?? l.Quantidade * unit, 2);
			// The manual discount is capped at the total, and the frozen promotion at what
			// remains, so tot is never negative.
			var dm = Math.Min(Math.Round(l.DescontoManual, 2), total);
			var dpc = Math.Min(Math.Round(l.DescontoPromocaoCongelado ?? 0, 2), total - dm);
			var tot = total - dm - dpc;
			// This leaves out the manual discount, and a line above normal adds 0. Example: 2 ×
			// 5.00 normal, unit 4.50, dm 1.00 → tot 8.00, adds 1.00.
			desconto += Math.Max(0, Math.Round(l.Quantidade * (normal + l.AcrescimoUnitario), 2) - tot - dm);
			out_.Add(new(l.Indice, l.ProdutoId, l.Quantidade,
				Math.Round(normal, 4), Math.Round(unit, 4), dm, dpc, tot, origem, null, "", null));
		}
		return new(out_, out_.Sum(l => l.Total), desconto, 0,
			Array.Empty<string>(), c.MomentoUtc);
	}

	/// <summary>
	/// Preço bruto da linha e origem – ORDEM: Rebaixa por ID → Congelado →
	/// Informado → TotalFixo(÷qtd) → Normal → piso de código → ZERO.
	/// </summary>
	private static (decimal unitario, OrigemPreco origem) Unitario(
		DadosPreco d, LinhaPreco l, Produto p, decimal normal)
	{
		// Etiqueta de desconto por validade: mais forte, prevalece sobre tudo abaixo
		if (l.EtiquetaRebaixaId is int ri)
		{
			// A label for another product is refused like a missing one.
			if (!d.Rebaixas.TryGetValue(ri, out var rb) || rb.ProdutoId != p.Id)
				throw new RegraNegocioException("Etiqueta de desconto por validade não encontrada.");
			return (rb.Preco, OrigemPreco.EtiquetaRebaixa);
		}
		if (l.PrecoCongelado is decimal pc) return (pc, OrigemPreco.Congelado);
		if (l.PrecoInformado is decimal pi)
			return (pi, pi != normal ? OrigemPreco.Manual
				: l.TotalFixo is null ? OrigemPreco.Normal : OrigemPreco.TotalFixo);
		// Within tolerance the label reads as the normal price. Example: normal 10.00, qty 2,
		// fixed 20.01 → 10.00; fixed 20.50 → 10.25.
		if (l.TotalFixo is decimal tf)
			return (Math.Abs(tf - Math.Round(l.Quantidade * normal, 2)) <= ToleranciaEtiqueta(normal)
				? normal : tf / l.Quantidade, OrigemPreco.TotalFixo);

		// Código Inteligente: piso quando mais barato que Normal.
		var preco = normal;
		OrigemPreco origem = OrigemPreco.Normal;
		// The code price covers Fator units and only lowers the price. Example: 12.00 at factor 6
		// → 2.00.
		if (l.CodigoId is int ci && d.Codigos.TryGetValue(ci, out var pc_)
			&& pc_ is { Preco: { } cp } && pc_.Fator > 0)
		{
			var via = cp / pc_.Fator;
			if (via < preco)
			{
				preco = via;
				origem = OrigemPreco.Codigo;
			}
		}
		// Preço nunca é negativo
		return (Math.Max(0, preco), origem);
	}

	/// <summary>
	/// Tolerância do TotalFixo de etiqueta: 1 centavo ou 6/10000 do unitário, o que for maior.
	/// </summary>
	/// <param name="precoUnitario">Preço normal do item.</param>
	/// <returns>Valor da tolerância.</returns>
	public static decimal ToleranciaEtiqueta(decimal precoUnitario)
		=> Math.Max(0.01m, Math.Round(precoUnitario * 0.0006m, 2));
}
