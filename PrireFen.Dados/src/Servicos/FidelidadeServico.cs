using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Sem o módulo "clube" ativo, o programa de fidelidade não opera.</summary>
public sealed class FidelidadeServico : IFidelidadeVenda
{
	/// <summary>Código do módulo do clube de fidelidade.</summary>
	public const string Modulo = "clube";

	/// <summary>
	/// Saldo vigente do cliente – 0 sem movimentos; recusa se houver movimentos legados.
	/// </summary>
	/// <param name="db">Contexto em uso.</param>
	/// <param name="clienteId">Cliente consultado.</param>
	/// <returns>Saldo disponível, ou 0.</returns>
	public decimal SaldoDisponivel(AppDbContext db, int clienteId)
		=> db.FidelidadeMovimentos.AsNoTracking().Any(m => m.ClienteId == clienteId)
			? throw RecursoIndisponivel.Erro("Saldo do clube")
			: 0;

	/// <summary>
	/// Abate pontos na venda – recusa com o módulo inativo.
	/// </summary>
	public void Resgatar(AppDbContext db, Venda v, decimal valor, int usuarioId)
	{
		// Always refuses, with or without the club module active, so no balance can be spent.
		throw RecursoIndisponivel.Erro("Resgate do clube");
	}

	/// <summary>
	/// Credita pontos da venda – no-op sem o clube.
	/// </summary>
	public void Creditar(AppDbContext db, Venda v)
	{
		// Refuses only while the club module is active. With it inactive, crediting does nothing
		// and the sale is not blocked.
		if (Modulos.Ativo(Modulo))
			throw RecursoIndisponivel.Erro("Crédito do clube");
	}

	/// <summary>
	/// Devolve o que foi gasto/ganhado na venda devolvida –
	/// recusa quando há movimentos legados da venda.
	/// </summary>
	public void Estornar(AppDbContext db, Venda v, Devolucao d)
	{
		// Only a sale with recorded loyalty movements is refused. With none there is nothing to
		// reverse.
		if (db.FidelidadeMovimentos.AsNoTracking().Any(m => m.VendaId == v.Id))
			throw RecursoIndisponivel.Erro("Estorno do clube");
	}
}
