/*
 * Reports offline mode as off and the connection as online, with no pending sales.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed class ContingenciaServico : IContingencia
{
    const string Nome = "Servidor fora do ar";
    public bool Ligada => false;
    public EstadoConexao Estado => EstadoConexao.Online;
    /// <summary>
    /// Every offline operation throws the "Servidor fora do ar" error.
    /// </summary>
    public LeituraCodigo Ler(string texto) => throw RecursoIndisponivel.Erro(Nome);
    public DadosPreco DadosDePreco(IReadOnlyCollection<int> produtoIds) => throw RecursoIndisponivel.Erro(Nome);
    public string Enfileirar(VendaRequisicao r, decimal total) => throw RecursoIndisponivel.Erro(Nome);
    public (int quantidade, decimal total) Pendentes() => (0, 0);
}

public static class Contingencia
{
    /// <summary>
    /// One shared instance, created once.
    /// </summary>
    public static IContingencia Atual { get; } = new ContingenciaServico();
}
