/*
 * Both picker methods throw the error from RecursoIndisponivel.Erro instead of returning a product
 * or variation.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

public static class Janelas
{
    public static Produto? EscolherProduto(string busca) =>
        throw RecursoIndisponivel.Erro("Escolher produto");

    public static int? EscolherVariacao(int paiId) =>
        throw RecursoIndisponivel.Erro("Escolher cor e tamanho");
}
