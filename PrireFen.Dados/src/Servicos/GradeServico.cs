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
    public ResumoGrafico Resumo() => LeituraLimitada.Executar(LeituraLimitada.PainelSegundos, Resumo);

    /// <summary>
    /// Vendas concluídas dos últimos 14 dias (dia local), os 5 produtos que mais venderam no mês, o
    /// faturamento do mês já sem as devoluções e a margem bruta do mês: (receita − custo) ÷ receita.
    /// O custo de cada item é o gravado na venda; item antigo sem esse dado usa o custo atual do cadastro.
    /// </summary>
    private static ResumoGrafico Resumo(AppDbContext db)
    {
        var hoje = DateTime.Today;
        var inicioMes = new DateTime(hoje.Year, hoje.Month, 1);
        DateTime Utc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

        // Itens das vendas concluídas do mês, com o custo gravado ou o atual.
        var (iniMes, fimMes) = (Utc(inicioMes), Utc(hoje.AddDays(1)));
        var itens = from i in db.VendaItens.AsNoTracking()
                    join v in db.Vendas.AsNoTracking() on i.VendaId equals v.Id
                    join p in db.Produtos.AsNoTracking() on i.ProdutoId equals p.Id
                    where v.Status == StatusVenda.Concluida && v.CriadoEm >= iniMes && v.CriadoEm < fimMes
                    select new { i.ProdutoId, p.Nome, i.Total, Custo = i.Quantidade * (i.CustoUnitario ?? p.PrecoCusto) };
        var top = itens.GroupBy(x => new { x.ProdutoId, x.Nome })
            .Select(g => new { g.Key.Nome, Total = g.Sum(x => x.Total) })
            .OrderByDescending(x => x.Total).Take(5).ToList()
            .Select(x => new PontoGrafico(x.Nome, x.Total)).ToList();
        var custoMes = itens.Sum(x => (decimal?)x.Custo) ?? 0m;

        // Receita do mês já sem descontos (o total da venda) e sem as devoluções do período.
        var (faturamento, _) = PainelLoja.Vendido(db, inicioMes, hoje.AddDays(1));
        var margem = faturamento > 0 ? Math.Round((faturamento - custoMes) / faturamento * 100, 1) : 0m;
        return new ResumoGrafico(PainelLoja.Ultimos14Dias(db, hoje), top, faturamento, margem);
    }
}
