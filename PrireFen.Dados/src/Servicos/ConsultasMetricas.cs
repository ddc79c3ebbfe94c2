using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Consultas somente leitura do financeiro e do estoque para os resumos do assistente, todas no mesmo
/// contexto e no mesmo "hoje". Os períodos recebem o fim EXCLUSIVO (o dia seguinte ao último).
/// </summary>
public sealed class ConsultasMetricas(AppDbContext db, DateOnly hoje)
{
    /// <summary>Título em aberto como os resumos o mostram.</summary>
    public sealed record ContaAberta(string? Numero, Fornecedor? Fornecedor, Cliente? Cliente, DateOnly? DataVencimento,
        DateOnly DataEmissao, decimal Valor, decimal ValorQuitado, decimal ValorSaldo, StatusTitulo Status)
    {
        /// <summary>No título a receber, o quitado é o recebido.</summary>
        public decimal ValorRecebido => ValorQuitado;
    }

    /// <summary>Entradas e saídas de uma conta (caixa/banco) no período, sem transferências.</summary>
    public sealed record FluxoConta(string Conta, decimal Entradas, decimal Saidas);

    /// <summary>O movimento das contas no período, conta a conta.</summary>
    public sealed record FluxoPeriodo(List<FluxoConta> Totais);

    public sealed record TotalPorTipo(TipoTitulo Key, int Qtd, decimal Saldo);

    public sealed record BaixasPorTipo(TipoTitulo Key, int Qtd, decimal Valor, decimal Juros, decimal Desconto);

    public sealed class UnidadeMaterial { public string Sigla { get; init; } = ""; }

    public sealed class MaterialLote
    {
        public string Descricao { get; init; } = "";
        public UnidadeMaterial? Unidade { get; init; }
    }

    /// <summary>Lote com o produto, o preço de venda e o custo atual.</summary>
    public sealed class LoteMaterial
    {
        public bool Ativo { get; init; }
        public decimal Quantidade { get; init; }
        public DateOnly? Validade { get; init; }
        public string Numero { get; init; } = "";
        public decimal Preco { get; init; }
        public decimal Custo { get; init; }
        public MaterialLote? Material { get; init; }
    }

    /// <summary>O estoque por lote.</summary>
    public sealed class MateriaisMetricas(AppDbContext db)
    {
        public IQueryable<LoteMaterial> Lotes =>
            from l in db.Lotes.AsNoTracking()
            join p in db.Produtos.AsNoTracking() on l.ProdutoId equals p.Id
            select new LoteMaterial
            {
                Ativo = l.Ativo, Quantidade = l.Quantidade, Validade = l.Validade, Numero = l.Numero,
                Preco = p.PrecoVenda, Custo = p.PrecoCusto,
                Material = new MaterialLote { Descricao = p.Nome, Unidade = new UnidadeMaterial { Sigla = p.Unidade } },
            };
    }

    public DateOnly Hoje { get; } = hoje;

    public MateriaisMetricas Materiais { get; } = new(db);

    private List<ContaSaldo>? _contas;

    /// <summary>Contas financeiras ativas com o saldo de hoje.</summary>
    public List<ContaSaldo> Contas => _contas ??= new FinanceiroServico().ListarContas(incluirInativas: false);

    private IQueryable<Titulo> Abertos => db.Titulos.AsNoTracking()
        .Where(t => (t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial) && t.Valor > t.ValorPago);

    /// <summary>Entradas e saídas de cada conta no período.</summary>
    public FluxoPeriodo BreakdownCaixa(DateOnly de, DateOnly ateExclusivo) =>
        new(db.MovimentosFinanceiros.AsNoTracking()
            .Where(m => m.Data >= de && m.Data < ateExclusivo && m.Transferencia == null)
            .GroupBy(m => m.ContaFinanceira!.Nome)
            .Select(g => new FluxoConta(g.Key,
                g.Where(m => m.Tipo == TipoMovimentoFinanceiro.Entrada).Sum(m => (decimal?)m.Valor) ?? 0,
                g.Where(m => m.Tipo == TipoMovimentoFinanceiro.Saida).Sum(m => (decimal?)m.Valor) ?? 0))
            .ToList()
            .OrderBy(x => x.Conta).ToList());

    public List<ContaAberta> ContasPagarAbertas() => ListarAbertas(TipoTitulo.Pagar, null);

    public List<ContaAberta> ContasReceberAbertas() => ListarAbertas(TipoTitulo.Receber, null);

    /// <summary>Os títulos do tipo vencidos ou vencendo hoje (no máximo <see cref="AssistenteFerramentas.MaxLimite"/>).</summary>
    public List<ContaAberta> ListaDiaria(TipoTitulo tipo) => ListarAbertas(tipo, Hoje);

    private List<ContaAberta> ListarAbertas(TipoTitulo tipo, DateOnly? ate)
    {
        var q = Abertos.Where(t => t.Tipo == tipo);
        if (ate is { } limite) q = q.Where(t => t.Vencimento <= limite);
        return q.OrderBy(t => t.Vencimento).ThenBy(t => t.Id).Take(AssistenteFerramentas.MaxLimite)
            .Select(t => new ContaAberta(t.Documento, t.Fornecedor, t.Cliente, t.Vencimento, t.Emissao,
                t.Valor, t.ValorPago, t.Valor - t.ValorPago, t.Status))
            .ToList();
    }

    /// <summary>Títulos em aberto que vencem no período, por tipo.</summary>
    public List<TotalPorTipo> RelatorioRecebimentoPeriodo(DateOnly de, DateOnly ateExclusivo) =>
        Abertos.Where(t => t.Vencimento >= de && t.Vencimento < ateExclusivo)
            .GroupBy(t => t.Tipo)
            .Select(g => new TotalPorTipo(g.Key, g.Count(), g.Sum(t => t.Valor - t.ValorPago)))
            .ToList();

    /// <summary>Baixas (não estornadas) do período, pelo tipo do título.</summary>
    public List<BaixasPorTipo> RecebimentosPorTipoNoPeriodo(DateOnly de, DateOnly ateExclusivo) =>
        db.BaixasTitulo.AsNoTracking()
            .Where(b => !b.Estornada && b.Data >= de && b.Data < ateExclusivo)
            .GroupBy(b => b.Titulo!.Tipo)
            .Select(g => new BaixasPorTipo(g.Key, g.Count(), g.Sum(b => b.Valor), g.Sum(b => b.Juros), g.Sum(b => b.Desconto)))
            .ToList();

    /// <summary>Entradas nas contas no período, sem transferências.</summary>
    public decimal RecebimentosRealizados(DateOnly de, DateOnly ateExclusivo) => Movimentado(TipoMovimentoFinanceiro.Entrada, de, ateExclusivo);

    /// <summary>Saídas das contas no período, sem transferências.</summary>
    public decimal PagamentosRealizados(DateOnly de, DateOnly ateExclusivo) => Movimentado(TipoMovimentoFinanceiro.Saida, de, ateExclusivo);

    private decimal Movimentado(TipoMovimentoFinanceiro tipo, DateOnly de, DateOnly ateExclusivo) =>
        db.MovimentosFinanceiros.AsNoTracking()
            .Where(m => m.Tipo == tipo && m.Data >= de && m.Data < ateExclusivo && m.Transferencia == null)
            .Sum(m => (decimal?)m.Valor) ?? 0;

    /// <summary>
    /// Fiado a receber dos clientes do PDV (valor e quantos devem), sem o fiado lançado nas vendas da comanda
    /// <paramref name="excluirComandaId"/> (a que está sendo fechada; 0 = nenhuma).
    /// </summary>
    public (decimal Total, int Qtd) FiadoComandasPendentes(int excluirComandaId)
    {
        var (qtd, total) = ClienteServico.ResumoDevedores(db);
        if (excluirComandaId > 0)
        {
            var daComanda = db.VendaPagamentos.AsNoTracking()
                .Where(p => p.Forma == FormaPagamento.Fiado && p.Venda!.Status == StatusVenda.Concluida && p.Venda.PedidoId == excluirComandaId)
                .Sum(p => (decimal?)p.Valor) ?? 0;
            total = Math.Max(0, total - daComanda);
        }
        return (total, qtd);
    }
}
