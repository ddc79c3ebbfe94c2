/*
 * All three collaborator lookups throw the "Vendedores" unavailable-resource error, so none
 * returns a list or a match.
 */
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;

public class ColaboradorServico
{
    public List<Colaborador> Vendedores() => throw RecursoIndisponivel.Erro("Vendedores");
    public Colaborador? PorCodigo(string codigo) => throw RecursoIndisponivel.Erro("Vendedores");
    public Colaborador? DoUsuario(int usuarioId) => throw RecursoIndisponivel.Erro("Vendedores");
}
