using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
///     Leitura dos preços da nota e derivação dos lotes – indisponível nesta versão.
/// </summary>
public class LotePrecoServico
{
	/// <summary>
	/// Cria o LotePreco de uma nota – recusa: recurso indisponível.
	/// </summary>
	/// <param name="db">Contexto em uso – o save é do chamador.</param>
	/// <param name="n">Nota recém-entrada.</param>
	/// <param name="usuarioId">Autoria.</param>
	/// <returns>Lote criado.</returns>
	internal static LotePreco CriarDaNota(AppDbContext db, NotaEntrada n, int usuarioId)
	{
		// Always throws, so no lot is created and nothing is added to the context.
		throw RecursoIndisponivel.Erro("Preços da nota");
	}

    /// <summary>
    /// Sugestões de preço de venda, uma por item da nota – recusa: recurso indisponível.
    /// </summary>
    /// <param name="notaId">Nota consultada.</param>
    /// <returns>Uma sugestão por item, na ordem da nota.</returns>
    public IReadOnlyList<SugestaoPreco> SugerirDaNota(int notaId)
    {
		// Always throws; not even an empty list is returned.
		throw RecursoIndisponivel.Erro("Sugestão de preços");
    }
}
