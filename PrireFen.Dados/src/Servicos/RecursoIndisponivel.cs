using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Erro padronizado para recurso ainda não implementado nesta onda (rollout
/// em camadas): falha cedo, na entrada do caminho, antes de gravar estoque/
/// dinheiro/documento fiscal. API converte em 400 via middleware global.
/// </summary>
public static class RecursoIndisponivel
{
    /// <summary>
    /// Throw this before any write, because the message tells the user nothing was saved.
    /// </summary>
    public static RegraNegocioException Erro(string recurso) =>
        new($"{recurso}: recurso ainda não disponível nesta versão. Nada foi gravado.");
}
