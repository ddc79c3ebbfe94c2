/*
 * Remote authorization is turned off here: creating, answering and consuming a request each throw
 * the error from RecursoIndisponivel.Erro and never touch the database.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Autorização à distância: recurso indisponível, cada operação lança o erro correspondente.</summary>
public class LiberacaoServico
{
    /// <summary>
    /// Every operation passes this same name, so they all report the same unavailable feature.
    /// </summary>
    private const string Nome = "Pedir autorização à distância";

    public SolicitacaoLiberacao Pedir(string permissao, string acao, string detalhes, string hash, int solicitanteId, string terminal) =>
        throw RecursoIndisponivel.Erro(Nome);

    public SolicitacaoLiberacao Responder(int id, bool aprovar, string motivo, int supervisorId, string senhaOuPin) =>
        throw RecursoIndisponivel.Erro(Nome);

    internal static int? Consumir(AppDbContext db, int id, string permissao, string hash) =>
        throw RecursoIndisponivel.Erro(Nome);
}
