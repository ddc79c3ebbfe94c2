/*
 * Value record of five strings; its ToString override returns only Nome.
 */
namespace PrireFen.Dados.Servicos;

public record CombustivelModelo(
    string Chave,
    string Nome,
    string Unidade,
    string Ncm,
    string CodigoAnp)
{
    public override string ToString() => Nome;
}
