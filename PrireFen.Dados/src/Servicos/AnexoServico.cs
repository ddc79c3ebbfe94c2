/*
 * Saving an attachment always throws the "Anexos" unavailable-resource error, so nothing is
 * stored.
 */
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;

public class AnexoServico
{
    public Anexo Salvar(string entidade, int entidadeId, string tipo, string nome, string contentType,
                        byte[] dados, int? usuarioId)
        => throw RecursoIndisponivel.Erro("Anexos");
}
