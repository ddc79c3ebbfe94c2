/*
 * Holds one shared commission hook and one package hook, created once.
 */
using PrireFen.Dominio;


namespace PrireFen.Dados.Servicos;

public static class GanchosVenda
{
    public static IComissaoVenda Comissao { get; } = new ComissaoServico();
    public static IPacoteVenda Pacote { get; } = new PacoteServico();
}
