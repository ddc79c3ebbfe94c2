using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Regras de movimentação de produto que valem para todos os lugares.
/// </summary>
public static class ProdutoRegras
{
    /// <summary>
    /// Produto que controla estoque é o item de estoque físico de verdade.
    /// Fica de fora o que não se administra como estoque:
    ///  - Política de estoque que não controla saldo.
    ///  - Serviço (Tipo = 3): não é movimentado fisicamente.
    ///  - Combo (Tipo = 2): não tem estoque próprio, conta o que vende individualmente.
    ///  - Pai de grade (Tipo = 5): o saldo fica nas variações, como em Produto.ControlaEstoque.
    ///  - Real/composto (Composicao = 1): formado pelos componentes listados — não é produto de
    ///    estoque físico individual; o que se administra é cada componente.
    /// </summary>
    public static IQueryable<Produto> QueControlam(IQueryable<Produto> q) =>
        q.Where(p => p.PoliticaEstoque != PoliticaEstoque.NaoControlar
                    && p.Tipo != TipoProduto.Servico
                    && p.Tipo != TipoProduto.Combo
                    && p.Tipo != TipoProduto.GradePai
                    && p.Composicao != ModoComposicao.NaVenda);

    /// <summary>Deixa só os produtos que já tiveram movimentação de entrada de estoque
    /// (EstoqueAtual. positivo ou algum movimento tipo Entrada/Devolução),
    /// para não mostrar item que nunca foi comprado.</summary>
    public static IQueryable<Produto> QueJaTiveramEntrada(AppDbContext db, IQueryable<Produto> q)
        => q.Where(p => p.EstoqueAtual > 0 || db.MovimentosEstoque.Any(m =>
            m.ProdutoId == p.Id && (m.Tipo == TipoMovimento.Entrada || m.Tipo == TipoMovimento.Devolucao)));

    /// <summary>Produtos que precisam repor estoque (Ativo, controla estoque e com saldo menor ou
    /// igual ao Estoque Mínimo), já respeitando a regra de que é estoque de verdade. Fonte única
    /// da lista "Repor estoque".</summary>
    public static IQueryable<Produto> ParaRepor(AppDbContext db, IQueryable<Produto>? q = null)
        => QueJaTiveramEntrada(db, QueControlam((q ?? db.Produtos.AsNoTracking())
            .Where(p => p.Ativo && p.EstoqueAtual <= p.EstoqueMinimo)));

    /// <summary>Versão em memória de <see cref="ParaRepor"/>: testa um objeto já carregado,
    /// sem consultar o banco. Use ao rever uma lista que já carregou todos os itens
    /// numa consulta só (vê <see cref="PreencherEntrada"/> para montar o `JaTeveEntrada` dela).</summary>
    public static bool ParaReporEm(Produto p)
        => p.Ativo && p.ControlaEstoque && p.JaTeveEntrada == true
           && p.EstoqueAtual <= p.EstoqueMinimo;

    /// <summary>Preenche <c>JaTeveEntrada</c> (campo em memória, não do banco) do mesmo jeito que
    /// <see cref="QueJaTiveramEntrada"/> filtraria: positivo de saldo ou algum movimento de entrada
    /// (Entrada/Devolução). Faz uma consulta só para o conjunto inteiro, no lugar de um
    /// `Any()` por produto dentro de um loop.</summary>
    public static void PreencherEntrada(AppDbContext db, IReadOnlyCollection<Produto> produtos)
    {
        // Only products with zero or negative balance need the movement lookup, since a positive
        // balance already counts as having had stock in. Distinct keeps repeated ids out of the
        // query list.
        var semSaldo = produtos.Where(p => p.EstoqueAtual <= 0).Select(p => p.Id).Distinct().ToList();
        // An empty id list skips the database round trip. Those products then depend on their
        // balance alone, which is positive for all of them.
        var comEntradaNoMovimento = semSaldo.Count == 0
            ? new HashSet<int>()
            : db.MovimentosEstoque.AsNoTracking()
                .Where(m => semSaldo.Contains(m.ProdutoId)
                            && (m.Tipo == TipoMovimento.Entrada || m.Tipo == TipoMovimento.Devolucao))
                .Select(m => m.ProdutoId).Distinct().ToHashSet();

        // Every product is overwritten, the positive-balance ones included, so stale values never
        // survive. This matches QueJaTiveramEntrada row for row. ParaReporEm only accepts
        // JaTeveEntrada == true, so run this before it.
        foreach (var p in produtos)
            p.JaTeveEntrada = p.EstoqueAtual > 0 || comEntradaNoMovimento.Contains(p.Id);
    }
}
