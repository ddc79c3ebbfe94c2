using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Grande maioria das entradas: carrega o que as linhas precisam, chama o motor PURO, volta com tudo.
/// </summary>
public static class PrecificacaoServico
{
	/// <summary>Preço vigente do produto agora – para a próxima venda livre (1 UN).</summary>
	/// <param name="db">Contexto em uso.</param>
	/// <param name="produtoId">Produto consultado.</param>
	/// <param name="c">Contexto temporal.</param>
	/// <returns>Preço unitário vigente.</returns>
	public static decimal PrecoVigente(AppDbContext db, int produtoId, ContextoPreco c)
		=> Calcular(db, [new(0, produtoId, 1)], c).Linhas[0].PrecoUnitario;

	/// <summary>
	/// Carrega os dados de acordo com as linhas recebidas e calcula.
	/// </summary>
	/// <param name="db">Contexto em uso.</param>
	/// <param name="linhas">Um item por linha do cupom/venda.</param>
	/// <param name="c">Contexto temporal e explicativo.</param>
	/// <returns>Linhas precificadas, total e avisos.</returns>
	public static ResultadoPreco Calcular(
		AppDbContext db, IReadOnlyList<LinhaPreco> linhas, ContextoPreco c)
		=> MotorPreco.Calcular(Carregar(db, linhas, c), linhas, c);

	/// <summary>
	/// Simulação/teste – um contexto, envelope curto na borda.
	/// </summary>
	/// <param name="linhas">Itens da simulação.</param>
	/// <param name="c">Contexto temporal.</param>
	/// <returns>Resultado do cálculo.</returns>
	public static ResultadoPreco Calcular(IReadOnlyList<LinhaPreco> linhas, ContextoPreco c)
	{
		// A fresh context has nothing in Local, so every product is read from the database.
		using var db = Banco.Criar();
		return Calcular(db, linhas, c);
	}

	/// <summary>
	/// Carrega, SEM lógica – tudo o que as linhas precisam, em consultas LINQ por conjunto.
	/// </summary>
	/// <param name="db">Contexto em uso.</param>
	/// <param name="linhas">Itens a precificar.</param>
	/// <param name="c">Contexto temporal (mantido para extensão de carga).</param>
	/// <returns>Dados imutáveis materializados para o motor puro.</returns>
	internal static DadosPreco Carregar(
		AppDbContext db, IReadOnlyList<LinhaPreco> linhas, ContextoPreco c)
	{
		var ids = linhas.Select(l => l.ProdutoId).Distinct().ToList();
		// Products tracked by this context come first, so its unsaved price edits are priced as
		// they stand.
		var produtos = db.Produtos.Local
			.Where(p => ids.Contains(p.Id))
			.ToDictionary(p => p.Id);
		var faltam = ids.Where(i => !produtos.ContainsKey(i)).ToList();
		if (faltam.Count > 0)
		{
			// Ids found nowhere stay absent, and the engine then refuses the line as product not
			// found.
			foreach (var p in db.Produtos.AsNoTracking().Where(p => faltam.Contains(p.Id)).ToList())
				produtos[p.Id] = p;
		}
		var idsCodigo = linhas.Where(l => l.CodigoId != null)
			.Select(l => l.CodigoId!.Value).Distinct().ToList();
		// Inactive codes are left out, so those lines fall back to the normal price.
		var codigos = idsCodigo.Count == 0 ? new Dictionary<int, ProdutoCodigo>()
			: db.ProdutoCodigos.AsNoTracking()
				.Where(x => idsCodigo.Contains(x.Id) && x.Ativo)
				.ToDictionary(x => x.Id);
		// Rebaixa carregada por ID – só as etiquetas ativas
		var idsRebaixa = linhas.Where(l => l.EtiquetaRebaixaId != null)
			.Select(l => l.EtiquetaRebaixaId!.Value).Distinct().ToList();
		// An inactive label is therefore refused by the engine as not found.
		var rebaixas = idsRebaixa.Count == 0 ? new Dictionary<int, EtiquetaRebaixa>()
			: db.EtiquetasRebaixa.AsNoTracking()
				.Where(x => idsRebaixa.Contains(x.Id) && x.Ativa)
				.ToDictionary(x => x.Id);
		// The engine reads only products, codes and labels. The other collections stay empty and
		// the last value null.
		return new(produtos, codigos, [], [], [], rebaixas, null);
	}

	/// <summary>
	/// Cada produto com o preço que tinha no momento em que valia – em lote, por consulta indexada.
	/// </summary>
	/// <param name="db">Contexto em uso.</param>
	/// <param name="d">Dados com os preços vigentes reais.</param>
	/// <param name="momentoUtc">Momento no passado.</param>
	/// <returns>Mesmos dados com os preços voltados a <paramref name="momentoUtc"/>.</returns>
	internal static DadosPreco ComPrecosEm(AppDbContext db, DadosPreco d, DateTime momentoUtc)
	{
		var ids = d.Produtos.Keys.ToList();
		// Only changes after the moment count, and the earliest one's previous price was in force
		// then. Example: changes at 10:00 (5→6) and 12:00 (6→7), moment 11:00 → 6.
		var r = db.HistoricoPrecos.AsNoTracking()
			.Where(h => ids.Contains(h.ProdutoId) && h.CriadoEm > momentoUtc)
			.OrderBy(h => h.CriadoEm).ThenBy(h => h.Id);

		// Grouped in memory after the query. First keeps the ordering, with Id breaking ties at
		// the same instant.
		var antes = r.Select(h => new { h.ProdutoId, h.VendaAnterior }).ToList()
			.GroupBy(h => h.ProdutoId)
			.ToDictionary(g => g.Key, g => g.First().VendaAnterior);

		// With no later change the same data is returned. Products without one keep their object.
		return antes.Count == 0 ? d : d with
		{
			Produtos = d.Produtos.ToDictionary(x => x.Key,
				x => antes.TryGetValue(x.Key, out var pv) ? Copia(x.Value, pv) : x.Value)
		};
	}

	/// <summary>
	/// Produto com o preço substituído – os dados são imutáveis; a cópia não toca o banco.
	/// </summary>
	private static Produto Copia(Produto p, decimal precoVenda) => new()
	{
		Id = p.Id,
		Codigo = p.Codigo,
		Nome = p.Nome,
		Unidade = p.Unidade,
		CategoriaId = p.CategoriaId,
		MarcaId = p.MarcaId,
		FamiliaId = p.FamiliaId,
		ColecaoId = p.ColecaoId,
		PaiId = p.PaiId,
		PrecoCusto = p.PrecoCusto,
		PrecoVenda = precoVenda,
		Pesavel = p.Pesavel,
		Tipo = p.Tipo,
		PoliticaEstoque = p.PoliticaEstoque,
		Composicao = p.Composicao,
		CasasQuantidade = p.CasasQuantidade,
	};

	/// <summary>
	/// Conta o uso da promoção na venda – recurso indisponível.
	/// Sem promoção: no-op. O chamador salva; NUNCA SaveChanges aqui.
	/// </summary>
	/// <param name="db">Contexto em uso.</param>
	/// <param name="v">Venda recém-persistida (para ter Id).</param>
	internal static void RegistrarUso(AppDbContext db, Venda v)
	{
		// Refuses only when an item carries a promotion discount; otherwise there is nothing to
		// count.
		if (UsaPromocao(v))
			throw RecursoIndisponivel.Erro("Uso de promoção");
	}

    /// <summary>
    /// Devolve o consumo da promoção pelo item devolvido – no-op sem uso de promoção;
    /// recusa quando a venda usou promoção.
    /// </summary>
    /// <param name="db">Contexto em uso.</param>
    /// <param name="v">Venda sendo devolvida.</param>
    /// <param name="quantidadePorItem">IdVendaItem → quantidade devolvida.</param>
    internal static void EstornarUso(
        AppDbContext db, Venda v, IReadOnlyDictionary<int, decimal> quantidadePorItem)
    {
		// Sales without a promotion discount return without error.
		if (UsaPromocao(v))
			throw RecursoIndisponivel.Erro("Estorno de promoção");
	}

	/// <summary>
	/// Indica se algum item da venda carimbou desconto de promoção.
	/// </summary>
	/// <param name="v">Venda verificada.</param>
	private static bool UsaPromocao(Venda v)
		=> v.Itens.Any(i => i.DescontoPromocao > 0);
}
