/*
 * Salvar never returns a Usuario; it always throws what RecursoIndisponivel.Erro returns for
 * "Equipe".
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class EquipeServico
{
    public Usuario Salvar(PessoaEquipe p, int idQuemAltera)
    {
        throw RecursoIndisponivel.Erro("Equipe");
    }
}
