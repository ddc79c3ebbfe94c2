using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class GradeServico
{
    /// <summary>
    /// Every grade operation here always throws as unavailable, so callers must expect the
    /// exception.
    /// </summary>
    public MatrizGrade Matriz(int paiId) => throw RecursoIndisponivel.Erro("Grade");

    public void GerarVariacoes(int paiId, IReadOnlyList<(int? Tamanho, int? Cor)> celulas, int usuarioId)
        => throw RecursoIndisponivel.Erro("Grade");

    internal static void PropagarPreco(AppDbContext db, Produto paiTravado, int? usuarioId) => throw RecursoIndisponivel.Erro("Preço da grade");
}

public record PontoGrafico(string Rotulo, decimal Valor);

public record ResumoGrafico(
    List<PontoGrafico> VendasPorDia,
    List<PontoGrafico> TopProdutos,
    decimal FaturamentoMes,
    decimal MargemMes);

public partial class GraficoServico
{
    /// <summary>
    /// Runs the Resumo overload that takes an argument through LeituraLimitada.Executar with 10.
    /// </summary>
    public ResumoGrafico Resumo() => LeituraLimitada.Executar(10, Resumo);
}
