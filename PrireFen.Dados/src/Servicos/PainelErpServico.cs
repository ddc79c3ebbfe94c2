/*
 * Builds the ERP dashboard from five read-only queries: open titles due today or overdue, lots
 * close to expiry, losses of the month, open orders, and pending fuel dispensings. Resumo runs
 * only the sections whose module is in the given set. A section that throws for any reason other
 * than a lost connection is recorded as a PainelErpFalha and left null, so the rest of the panel
 * still loads. Each public section method resolves the day and runs its static query through
 * LeituraLimitada, with the panel time limit.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class PainelErpServico
{
    /// <summary>
    /// Resumo flags a lot as close to expiry when its validity falls up to this many days after
    /// today.
    /// </summary>
    public const int DiasValidadePadrao = 7;

    public static IReadOnlyList<MotivoMovimento> MotivosPerda => ControleEstoqueServico.MotivosPerda;

    public PainelErp Resumo(IReadOnlySet<string> modulos, DateOnly? hoje = null, int limiteLista = 12)
    {
        var dia = hoje ?? DateOnly.FromDateTime(DateTime.Today);
        var falhas = new List<PainelErpFalha>();
        // Returns null both for a module that is not enabled and for a query that failed and was
        // added to falhas. Connection errors are not caught, so they still leave Resumo.
        T? ler<T>(string modulo, string nome, Func<T> consulta) where T : class
        {
            if (!modulos.Contains(modulo)) return null;
            try { return consulta(); }
            catch (Exception ex) when (!FalhaBanco.SemConexao(ex)) { falhas.Add(new PainelErpFalha(modulo, nome, ex)); return null; }
        }
        var financeiro = ler("financeiro", "contas", () => Financeiro(dia, limiteLista));
        var lotes = ler("estoque_avancado", "lotes a vencer", () => Lotes(dia, DiasValidadePadrao, limiteLista));
        var perdas = ler("estoque_avancado", "perdas do mês", () => Perdas(dia));
        var pedidos = ler("pedidos", "pedidos em aberto", Pedidos);
        var posto = ler("posto", "abastecimentos", () => Posto(dia));
        return new PainelErp(financeiro, lotes, perdas, pedidos, posto) { Falhas = falhas };
    }

    /// <summary>
    /// LeituraLimitada supplies the AppDbContext and applies the PainelSegundos limit to every
    /// section query.
    /// </summary>
    static T Ler<T>(Func<AppDbContext, T> ler) => LeituraLimitada.Executar(LeituraLimitada.PainelSegundos, ler);

    static DateOnly Dia(DateOnly? hoje) => hoje ?? DateOnly.FromDateTime(DateTime.Today);

    public PainelErpFinanceiro Financeiro(DateOnly? hoje = null, int limite = 12) => Ler(db => Financeiro(db, Dia(hoje), limite));

    public PainelErpLotes Lotes(DateOnly? hoje = null, int dias = DiasValidadePadrao, int limite = 12) => Ler(db => Lotes(db, Dia(hoje), dias, limite));

    public PainelErpPerdas Perdas(DateOnly? hoje = null) => Ler(db => Perdas(db, Dia(hoje)));

    public PainelErpPedidos Pedidos() => Ler(Pedidos);

    public PainelErpPosto Posto(DateOnly? hoje = null) => Ler(db => Posto(db, Dia(hoje)));

    static PainelErpFinanceiro Financeiro(AppDbContext db, DateOnly hoje, int limite)
    {
        // Keeps only open or partial titles due today or earlier that still have a balance, so a
        // title due tomorrow is not counted.
        var abertos = db.Titulos.AsNoTracking().Where(t => (t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial) && t.Vencimento <= hoje && t.Valor > t.ValorPago);
        // Groups in the database by type and overdue flag, which gives at most four groups. Each
        // balance is Valor minus ValorPago.
        var grupos = abertos.GroupBy(t => new { t.Tipo, Vencida = t.Vencimento < hoje }).Select(g => new { g.Key.Tipo, g.Key.Vencida, Qtd = g.Count(), Valor = g.Sum(t => t.Valor - t.ValorPago) }).ToList();
        PainelErpContas contas(TipoTitulo tipo)
        {
            // A type with no group in either state shows zero quantity and zero value.
            var hojeG = grupos.FirstOrDefault(g => g.Tipo == tipo && !g.Vencida);
            var vencidoG = grupos.FirstOrDefault(g => g.Tipo == tipo && g.Vencida);
            return new PainelErpContas(hojeG?.Qtd ?? 0, Math.Round(hojeG?.Valor ?? 0, 2), vencidoG?.Qtd ?? 0, Math.Round(vencidoG?.Valor ?? 0, 2));
        }
        // Lists the earliest due first, then the larger balance within the same day, then id. The
        // person is the supplier name, else the client name, else PessoaNome. A negative limite
        // gives an empty list.
        var titulos = abertos.OrderBy(t => t.Vencimento).ThenByDescending(t => t.Valor - t.ValorPago).ThenBy(t => t.Id).Take(Math.Max(0, limite)).Select(t => new PainelErpTitulo(t.Id, t.Tipo, t.Descricao, t.Fornecedor != null ? t.Fornecedor.Nome : (t.Cliente != null ? t.Cliente.Nome : t.PessoaNome), t.Vencimento, t.Valor - t.ValorPago, t.Parcela, t.TotalParcelas)).ToList();
        return new PainelErpFinanceiro(contas(TipoTitulo.Pagar), contas(TipoTitulo.Receber), titulos);
    }

    static PainelErpLotes Lotes(AppDbContext db, DateOnly hoje, int dias, int limite)
    {
        // A negative dias is treated as 0. For example, with hoje on the 10th and dias 7, lots
        // valid through the 17th are included.
        var limiteData = hoje.AddDays(Math.Max(0, dias));
        var itens = from l in db.Lotes.AsNoTracking().Where(l => l.Ativo && l.Quantidade > 0 && l.Validade != null && l.Validade <= limiteData)
                    join p in db.Produtos on l.ProdutoId equals p.Id
                    select new { l, p };
        // A lot with validity before today counts as expired; one due from today through
        // limiteData counts as about to expire. Cost is the quantity times the product's current
        // PrecoCusto.
        var grupos = itens.GroupBy(x => x.l.Validade < hoje).Select(g => new { Vencido = g.Key, Qtd = g.Count(), Custo = g.Sum(x => x.l.Quantidade * x.p.PrecoCusto) }).ToList();
        var lotes = itens.OrderBy(x => x.l.Validade).ThenBy(x => x.l.Id).Take(Math.Max(0, limite))
            .Select(x => new PainelErpLote(x.l.Id, x.l.ProdutoId, x.p.Nome, x.p.Unidade, x.l.Numero, x.l.Validade!.Value, x.l.Quantidade, x.l.Quantidade * x.p.PrecoCusto)).ToList();
        // The cost total covers both the expired and the about-to-expire groups.
        return new PainelErpLotes(grupos.Where(t => !t.Vencido).Sum(t => t.Qtd), grupos.Where(t => t.Vencido).Sum(t => t.Qtd), Math.Round(grupos.Sum(t => t.Custo), 2), lotes);
    }

    public static string NomeMotivo(MotivoMovimento m) => ControleEstoqueServico.NomeMotivo(m);

    /// <summary>
    /// Perdas do mês até hoje (saídas com motivo de perda), a custo do movimento, e o mesmo por motivo,
    /// do maior valor para o menor. O mês começa à meia-noite local do dia 1.
    /// </summary>
    static PainelErpPerdas Perdas(AppDbContext db, DateOnly hoje)
    {
        // Both bounds are local midnights converted to UTC. fim is the start of tomorrow and is
        // exclusive, so all of today is included.
        var inicioMes = DateTime.SpecifyKind(new DateTime(hoje.Year, hoje.Month, 1), DateTimeKind.Local).ToUniversalTime();
        var fim = DateTime.SpecifyKind(hoje.AddDays(1).ToDateTime(TimeOnly.MinValue), DateTimeKind.Local).ToUniversalTime();
        var motivos = MotivosPerda.ToArray();
        // The grouping runs in the database, and the motive names are filled in memory after
        // ToList. A movement without CustoUnitario adds zero value but still counts as an entry.
        var porMotivo = db.MovimentosEstoque.AsNoTracking()
            .Where(m => m.Tipo == TipoMovimento.Saida && motivos.Contains(m.Motivo) && m.CriadoEm >= inicioMes && m.CriadoEm < fim)
            .GroupBy(m => m.Motivo)
            .Select(g => new { Motivo = g.Key, Valor = g.Sum(m => m.Quantidade * (m.CustoUnitario ?? 0)), Qtd = g.Count() })
            .ToList()
            .Select(x => new PainelErpPerdaMotivo(x.Motivo, NomeMotivo(x.Motivo), Math.Round(x.Valor, 2), x.Qtd))
            .OrderByDescending(x => x.Valor).ThenByDescending(x => x.Lancamentos).ToList();
        return new PainelErpPerdas(porMotivo.Sum(x => x.Lancamentos), Math.Round(porMotivo.Sum(x => x.Valor), 2), porMotivo);
    }

    static PainelErpPedidos Pedidos(AppDbContext db)
    {
        // An order is open when it is neither finalized nor cancelled. Cancelled items are left
        // out, and an order with no items sums to 0.
        var abertos = db.Pedidos.AsNoTracking().Where(p => p.Status != StatusPedido.Finalizado && p.Status != StatusPedido.Cancelado)
                          .Select(p => new { p.Tipo, p.Status, p.CriadoEm, p.TaxaEntrega, p.Desconto, Itens = p.Itens.Where(i => i.Status != StatusItemPedido.Cancelado).Sum(i => (decimal?)i.Total) ?? 0 }).ToList();
        var total = abertos.Count;
        // Each order is worth its items plus the delivery fee minus the discount, floored at zero.
        // For example, items 30, fee 5 and discount 40 give 0.
        var valor = Math.Round(abertos.Sum(p => Math.Max(0, p.Itens + p.TaxaEntrega - p.Desconto)), 2);
        // An order type not listed in these three counts appears only in the total.
        var comandasMesas = abertos.Count(p => p.Tipo == TipoPedido.Comanda || p.Tipo == TipoPedido.Mesa);
        var delivery = abertos.Count(p => p.Tipo == TipoPedido.Delivery || p.Tipo == TipoPedido.Web || p.Tipo == TipoPedido.Aplicativo);
        var balcaoTotem = abertos.Count(p => p.Tipo == TipoPedido.Balcao || p.Tipo == TipoPedido.Totem || p.Tipo == TipoPedido.Retirada);
        var prontos = abertos.Count(p => p.Status == StatusPedido.Pronto);
        // Entregue e ainda não finalizado: falta cobrar.
        var aCobrar = abertos.Count(p => p.Status == StatusPedido.Entregue);
        // Holds the oldest creation time, or null when no order is open.
        var antigoEm = abertos.Count > 0 ? abertos.Min(p => p.CriadoEm) : (DateTime?)null;
        return new PainelErpPedidos(total, valor, comandasMesas, delivery, balcaoTotem, prontos, aCobrar, antigoEm);
    }

    static PainelErpPosto Posto(AppDbContext db, DateOnly hoje)
    {
        // Grouping on a constant folds all pending rows into one aggregate row. With nothing
        // pending, FirstOrDefault gives null, and the fallbacks below give zeros.
        var abertos = db.Abastecimentos.AsNoTracking().Where(a => a.Status == StatusAbastecimento.Pendente).GroupBy(_ => 1).Select(g => new { Qtd = g.Count(), Litros = g.Sum(a => a.Litros), Valor = g.Sum(a => a.Total), Min = g.Min(a => a.CriadoEm) }).FirstOrDefault();
        DateOnly inicioMes = new(hoje.Year, hoje.Month, 1);
        // Sums PerdasSobras of closed LMC closings dated from the first of the month through
        // today; this figure is rounded to three decimals.
        var perdas = db.LmcFechamentos.AsNoTracking().Where(l => l.Fechado && l.Data >= inicioMes && l.Data <= hoje).Sum(l => (decimal?)l.PerdasSobras) ?? 0;
        return new PainelErpPosto(abertos?.Qtd ?? 0, abertos?.Litros ?? 0, Math.Round(abertos?.Valor ?? 0, 2), abertos?.Min, Math.Round(perdas, 3));
    }
}
