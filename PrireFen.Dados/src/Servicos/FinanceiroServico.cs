using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Relatorios;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Serviços do módulo Financeiro: fluxo de caixa, DRE gerencial, extratos e importação
/// de extrato bancário com conciliação automática — além de contas a pagar/receber e
/// contas bancárias. (Item 4.62.)
///
/// Princípios:
/// • O Financeiro é <b>automático</b>: não oferece "gerar conta a receber". As vendas e
///   as compras geram os títulos nos serviços de origem; aqui eles são consumidos.
/// • Regime de <b>caixa</b> no fluxo (o que efetivamente entrou/saiu) e de
///   <b>competência</b> no DRE (resultado do período, inclusive o CMV).
/// • O potencial de embaraçar (extrato) fica isolado aqui; nada disto altera o estoque.
/// </summary>
public partial class FinanceiroServico
{
    /// <summary>Janela, em dias, para a sugestão por CPF/CNPJ (ex.: PIX/TED tardio).</summary>
    public const int JanelaDiasConciliacao = 3;

    /// <summary>Chaves de <c>Parametro</c> para os planos de contas ligados aos automáticos.</summary>
    public const string ChavePadroes = "financeiro.padroes";

    /// <summary>Segurança contra parcelamento absurdo.</summary>
    private const int LimiteParcelas = 360;

    private static string? _padroesCriadosEm;

    public const string CodigoCompraMercadorias = "3.1.01";
    public const string CodigoVendas            = "1.1.01";
    public const string CodigoTarifas           = "5.1.01";

    /// <summary>
    /// Plano que classifica o repasse idempotente de uma venda no PDV. Como o
    /// pagamento já entra contabilmente na venda, este crédito fica fora da receita.
    /// </summary>
    public const string ChavePlanoRepassePdv  = "financeiro.plano.repasse_pdv";

    /// <summary>Plano de transferência entre caixa físico e conta bancária.</summary>
    public const string ChavePlanoDepositoCaixa = "financeiro.plano.deposito_caixa";

    public const string NomeRepassePdv  = "Recebimento de vendas do PDV: Pix e cartão (já contado nas vendas)";
    public const string NomeDepositoCaixa = "Depósito do dinheiro do caixa do PDV (já contado nas vendas)";

    // =====================================================================
    // RELATÓRIOS (4.74)
    // =====================================================================

    private static DateOnly DataLocal(DateTime utcDia, int hora)
    {
        // The date part of utcDia is taken, the given hour added and the result treated as UTC
        // whatever its Kind, then converted to local time. With a local offset of −3h, hour 12
        // gives 09:00 the same day, while hour 2 would give 23:00 the day before. A midday hour
        // keeps the calendar day.
        var d = DateTime.SpecifyKind(utcDia.Date.AddHours(hora), DateTimeKind.Utc);
        return DateOnly.FromDateTime(d.ToLocalTime());
    }

    /// <summary>
    /// A single-day period shows one date. A longer one shows the range.
    /// </summary>
    private static string TextoPeriodo(DateOnly de, DateOnly ate) =>
        de == ate ? de.ToString("dd/MM/yyyy") : $"{de:dd/MM/yyyy} a {ate:dd/MM/yyyy}";

    /// <summary>Fluxo de caixa (já calculado) em relatório imprimível — diário ou mensal.</summary>
    public static Relatorio RelatorioFluxo(FluxoCaixa f)
    {
        // Any grouping other than daily is titled monthly.
        var r = new Relatorio
        {
            Titulo = "Fluxo de caixa " + (f.Agrupamento == AgrupamentoFluxo.Diario ? "diário" : "mensal"),
            Periodo = TextoPeriodo(f.De, f.Ate)
        };
        // The column order must match the order of the values in each row array below. The widths
        // are relative weights.
        r.Colunas.AddRange(new[]
        {
            new Coluna("Período", Formato.Texto, 1.6),
            new Coluna("Entradas realizadas", Formato.Moeda, 1.2),
            new Coluna("Saídas realizadas", Formato.Moeda, 1.2),
            new Coluna("Entradas previstas", Formato.Moeda, 1.2),
            new Coluna("Saídas previstas", Formato.Moeda, 1.2),
            new Coluna("Saldo do período", Formato.Moeda, 1.2),
            new Coluna("Saldo acumulado", Formato.Moeda, 1.2)
        });
        foreach (var l in f.Linhas)
            r.Linhas.Add(new object[] { l.Periodo, l.EntradasRealizadas, l.SaidasRealizadas, l.EntradasPrevistas, l.SaidasPrevistas, l.Saldo, l.Acumulado });

        r.Resumo.Add(("Saldo inicial (contas financeiras)", f.SaldoInicial.ToString("C2", PtBr)));
        // This line shows only when there are open titles dated before the period. Otherwise the
        // initial balance above stands alone.
        if (f.PrevistoAntesReceber != 0 || f.PrevistoAntesPagar != 0)
            r.Resumo.Add(($"Previsto antes de {f.De:dd/MM/yyyy} (títulos em aberto)",
                $"+{f.PrevistoAntesReceber.ToString("N2", PtBr)} / −{f.PrevistoAntesPagar.ToString("N2", PtBr)} → saldo inicial projetado " +
                f.SaldoInicialProjetado.ToString("C2", PtBr)));
        // These totals are read from the computed flow, not summed from the printed rows.
        r.Resumo.Add(("Entradas realizadas", f.EntradasRealizadas.ToString("C2", PtBr)));
        r.Resumo.Add(("Saídas realizadas", f.SaidasRealizadas.ToString("C2", PtBr)));
        r.Resumo.Add(("Entradas previstas", f.EntradasPrevistas.ToString("C2", PtBr)));
        r.Resumo.Add(("Saídas previstas", f.SaidasPrevistas.ToString("C2", PtBr)));
        r.Resumo.Add(("Saldo final projetado", f.SaldoFinal.ToString("C2", PtBr)));

        // A nonzero side gets its sign. When both sides are zero, the last branch still prints "−"
        // with the zero outflow.
        foreach (var c in f.Categorias)
            r.Resumo.Add(((c.Previsto ? "Previsto" : "Realizado") + " · " + c.Categoria,
                c.Entradas != 0 && c.Saidas != 0
                    ? "+" + c.Entradas.ToString("N2", PtBr) + " / −" + c.Saidas.ToString("N2", PtBr)
                    : c.Entradas != 0
                        ? "+" + c.Entradas.ToString("N2", PtBr)
                        : "−" + c.Saidas.ToString("N2", PtBr)));
        return r;
    }

    /// <summary>DRE gerencial (já calculado) em relatório imprimível.</summary>
    public static Relatorio RelatorioDre(Dre d)
    {
        var r = new Relatorio { Titulo = "DRE gerencial", Periodo = TextoPeriodo(d.De, d.Ate) };
        r.Colunas.AddRange(new[]
        {
            new Coluna("Descrição", Formato.Texto, 5),
            new Coluna("Valor (R$)", Formato.Moeda, 1.6),
            new Coluna("% receita líquida", Formato.Percentual, 1.3)
        });
        // Every level above zero gets the same indent, so deeper levels are not told apart.
        foreach (var l in d.Linhas)
            r.Linhas.Add(new object[] { (l.Nivel > 0 ? "      " : "") + l.Descricao, l.Valor, l.Percentual });

        // The margins get "%" appended without scaling, so they must already be on a 0–100 scale:
        // 12.34 prints as 12.3%.
        r.Resumo.Add(("Margem bruta", d.MargemBruta.ToString("N1", PtBr) + "%"));
        r.Resumo.Add(("Margem operacional", d.MargemOperacional.ToString("N1", PtBr) + "%"));
        r.Resumo.Add(("Margem líquida", d.MargemLiquida.ToString("N1", PtBr) + "%"));
        r.Resumo.Add(("Vendas no período", d.Vendas.ToString("N0", PtBr)));
        r.Resumo.Add(("Critério", "Vendas e CMV por competência; demais receitas e despesas por regime de caixa"));
        // Warnings are added only when there is something to report, and each keeps its own
        // "Atenção" entry.
        if (d.ItensSemCusto > 0)
            r.Resumo.Add(("Atenção", $"{d.ItensSemCusto} item(ns) vendido(s) sem custo gravado: usado o custo atual do produto"));
        if (d.LancamentosSemClassificacao > 0)
            r.Resumo.Add(("Atenção", $"{d.LancamentosSemClassificacao} lançamento(s) sem plano de contas (em não operacional)"));
        return r;
    }

    /// <summary>Extrato de uma conta (já calculado) em relatório imprimível.</summary>
    public static Relatorio RelatorioExtrato(ExtratoConta e)
    {
        // The account must be loaded, since its name is read for the title.
        var r = new Relatorio { Titulo = "Extrato — " + e.Conta.Nome, Periodo = TextoPeriodo(e.De, e.Ate) };
        r.Colunas.AddRange(new[]
        {
            new Coluna("Data", Formato.Texto, 1.0),
            new Coluna("Descrição", Formato.Texto, 3.4),
            new Coluna("Plano de contas", Formato.Texto, 2),
            new Coluna("Crédito", Formato.Moeda, 1.1),
            new Coluna("Débito", Formato.Moeda, 1.1),
            new Coluna("Saldo", Formato.Moeda, 1.2),
            new Coluna("Conciliado", Formato.Texto, 0.9)
        });
        // This opening row carries only the date and the previous balance, in the Saldo column, so
        // the running balance reads down from it. The other cells are left null.
        r.Linhas.Add(new object[] { e.De.ToString("dd/MM/yyyy"), "Saldo anterior", null!, null!, null!, e.SaldoAnterior, null! });
        foreach (var l in e.Linhas)
            r.Linhas.Add(new object[] { l.Data.ToString("dd/MM/yyyy"), l.Descricao, l.Plano, l.Credito, l.Debito, l.Saldo, l.Conciliado ? "sim" : "não" });

        r.Resumo.Add(("Saldo anterior", e.SaldoAnterior.ToString("C2", PtBr)));
        r.Resumo.Add(("Créditos", e.Creditos.ToString("C2", PtBr)));
        r.Resumo.Add(("Débitos", e.Debitos.ToString("C2", PtBr)));
        r.Resumo.Add(("Saldo final", e.SaldoFinal.ToString("C2", PtBr)));
        return r;
    }

    /// <summary>Títulos (já carregados pela tela) em relatório imprimível.</summary>
    public static Relatorio RelatorioTitulos(TipoTitulo tipo, IReadOnlyList<TituloLinha> titulos, string filtro)
    {
        // Any type other than payable is titled receivables.
        var r = new Relatorio
        {
            Titulo = tipo == TipoTitulo.Pagar ? "Contas a pagar" : "Contas a receber",
            Periodo = filtro
        };
        r.Colunas.AddRange(new[]
        {
            new Coluna("Vencimento", Formato.Texto, 1.0),
            new Coluna("Descrição", Formato.Texto, 2.6),
            new Coluna(tipo == TipoTitulo.Pagar ? "Fornecedor / favorecido" : "Cliente", Formato.Texto, 2),
            new Coluna("Parcela", Formato.Texto, 0.7),
            new Coluna("Documento", Formato.Texto, 1.0),
            new Coluna("Valor", Formato.Moeda, 1.0),
            new Coluna(tipo == TipoTitulo.Pagar ? "Pago" : "Recebido", Formato.Moeda, 1.0),
            new Coluna("Saldo", Formato.Moeda, 1.0),
            new Coluna("Situação", Formato.Texto, 1.0)
        });
        foreach (var t in titulos)
            r.Linhas.Add(new object[] { t.Vencimento.ToString("dd/MM/yyyy"), t.Descricao, t.Pessoa, t.ParcelaTexto, t.Documento,
                t.Valor, t.ValorPago, t.Saldo, t.Situacao });
        // These totals come from the list passed in, so they follow the screen's filter. An empty
        // list gives zero titles and zero amounts.
        r.Resumo.Add(("Títulos", titulos.Count.ToString("N0", PtBr)));
        r.Resumo.Add(("Valor total", titulos.Sum(t => t.Valor).ToString("C2", PtBr)));
        r.Resumo.Add(("Saldo em aberto", titulos.Sum(t => t.Saldo).ToString("C2", PtBr)));
        // The overdue figure sums the open balance of overdue titles, not their face value.
        r.Resumo.Add(("Vencido", titulos.Where(t => t.Vencido).Sum(t => t.Saldo).ToString("C2", PtBr)));
        return r;
    }

    // =====================================================================
    // FLUXO DE CAIXA E DRE
    // =====================================================================

    /// <summary>
    /// Fluxo de caixa do período. Realizado: o dinheiro que entrou no PDV (vendas, recebimentos de
    /// fiado, menos as devoluções pagas ao cliente) e os movimentos das contas financeiras, sem as
    /// transferências entre elas (se anulam) e sem os planos neutros (o repasse e o depósito das
    /// vendas do PDV, que já entraram pela venda). Previsto: os títulos em aberto pelo saldo.
    /// Título vencido entra na previsão de hoje; num período todo futuro, o que vence antes dele
    /// vai para o saldo inicial projetado.
    /// </summary>
    public FluxoCaixa CalcularFluxo(DateOnly de, DateOnly ate, AgrupamentoFluxo agrupamento)
    {
        if (ate < de) (de, ate) = (ate, de);
        using var db = Banco.Criar();
        var hoje = Hoje;

        // Saldo das contas no início do período, com a mesma regra do saldo de cada conta.
        var saldoInicial = db.ContasFinanceiras.AsNoTracking().Select(c => c.Id).ToList()
            .Sum(id => SaldoAte(db, id, de));

        // Movimento anterior à data do saldo inicial da conta já está dentro do saldo: fica fora.
        var realizados = (from m in db.MovimentosFinanceiros.AsNoTracking()
                          join c in db.ContasFinanceiras.AsNoTracking() on m.ContaFinanceiraId equals c.Id
                          where m.Data >= de && m.Data <= ate && m.Data >= c.DataSaldoInicial && m.Transferencia == null
                          select new { m.Data, m.Tipo, m.Valor, m.PlanoContaId, Plano = m.PlanoConta != null ? m.PlanoConta.Nome : null })
                         .ToList();

        var neutros = LerNeutros(db);
        realizados.RemoveAll(m => neutros.Contem(m.PlanoContaId));

        // PDV: o que entra dinheiro na boca do caixa, pela data local da venda/recebimento.
        var (iniUtc, fimUtc) = Periodo.EmUtc(de.ToDateTime(TimeOnly.MinValue), ate.ToDateTime(TimeOnly.MinValue));
        var formas = FormaPagamentoRegras.QueEntram;
        var vendasPdv = (from pg in db.VendaPagamentos.AsNoTracking()
                         join v in db.Vendas.AsNoTracking() on pg.VendaId equals v.Id
                         where v.Status == StatusVenda.Concluida && v.CriadoEm >= iniUtc && v.CriadoEm < fimUtc
                               && formas.Contains(pg.Forma)
                         select new { v.CriadoEm, pg.Valor }).ToList();
        var recebimentosFiado = db.Recebimentos.AsNoTracking()
            .Where(r => !r.Estornado && r.CriadoEm >= iniUtc && r.CriadoEm < fimUtc && formas.Contains(r.Forma))
            .Select(r => new { r.CriadoEm, r.Valor }).ToList();
        // Devolução que devolve dinheiro ao cliente (espécie, Pix ou estorno no cartão).
        var devolvidos = db.Devolucoes.AsNoTracking()
            .Where(d => d.CriadoEm >= iniUtc && d.CriadoEm < fimUtc
                        && (d.Reembolso == ReembolsoDevolucao.Dinheiro || d.Reembolso == ReembolsoDevolucao.Pix
                            || d.Reembolso == ReembolsoDevolucao.Cartao))
            .Select(d => new { d.CriadoEm, d.Valor }).ToList();
        static DateOnly DiaLocal(DateTime utc) => DateOnly.FromDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());

        var abertos = db.Titulos.AsNoTracking()
            .Where(t => (t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial)
                        && t.Valor > t.ValorPago && t.Vencimento <= ate)
            .Select(t => new { t.Tipo, t.Vencimento, Saldo = t.Valor - t.ValorPago, Plano = t.PlanoConta != null ? t.PlanoConta.Nome : null })
            .ToList();

        const string SemPlano = "Sem classificação";
        var fatos = new List<Fato>(realizados.Count + abertos.Count);
        foreach (var m in realizados)
            fatos.Add(new Fato(m.Data, m.Plano ?? SemPlano,
                m.Tipo == TipoMovimentoFinanceiro.Entrada ? m.Valor : 0m,
                m.Tipo == TipoMovimentoFinanceiro.Saida ? m.Valor : 0m, false));
        foreach (var v in vendasPdv) fatos.Add(new Fato(DiaLocal(v.CriadoEm), "Vendas do PDV", v.Valor, 0m, false));
        foreach (var r in recebimentosFiado) fatos.Add(new Fato(DiaLocal(r.CriadoEm), "Recebimentos de fiado", r.Valor, 0m, false));
        foreach (var d in devolvidos) fatos.Add(new Fato(DiaLocal(d.CriadoEm), "Devoluções pagas a clientes", 0m, d.Valor, false));

        decimal antesReceber = 0, antesPagar = 0, vencidosReceber = 0, vencidosPagar = 0;
        foreach (var t in abertos)
        {
            var receber = t.Tipo == TipoTitulo.Receber;
            DateOnly data;
            if (de > hoje)
            {
                // Período todo futuro: o que vence antes dele (vencidos inclusive) vai para o saldo inicial projetado.
                if (t.Vencimento < de)
                {
                    if (receber) antesReceber += t.Saldo; else antesPagar += t.Saldo;
                    continue;
                }
                data = t.Vencimento;
            }
            else if (t.Vencimento < hoje)
            {
                // Vencido: entra na previsão de hoje (período já passado não mostra previsão).
                if (hoje > ate) continue;
                if (receber) vencidosReceber += t.Saldo; else vencidosPagar += t.Saldo;
                data = hoje;
            }
            else data = t.Vencimento;
            fatos.Add(new Fato(data, t.Plano ?? SemPlano, receber ? t.Saldo : 0m, receber ? 0m : t.Saldo, true));
        }

        var porDia = fatos.GroupBy(f => f.Data).ToDictionary(g => g.Key, g => g.ToList());
        var linhas = new List<LinhaFluxo>();
        var acumulado = saldoInicial + antesReceber - antesPagar;
        for (var ini = de; ini <= ate;)
        {
            var fim = agrupamento == AgrupamentoFluxo.Diario
                ? ini
                : new DateOnly(ini.Year, ini.Month, 1).AddMonths(1).AddDays(-1);
            if (fim > ate) fim = ate;
            var doPeriodo = new List<Fato>();
            for (var d = ini; d <= fim; d = d.AddDays(1))
            {
                if (porDia.TryGetValue(d, out var l)) doPeriodo.AddRange(l);
                if (d == DateOnly.MaxValue) break;
            }
            var linha = new LinhaFluxo
            {
                Inicio = ini,
                Fim = fim,
                Periodo = agrupamento == AgrupamentoFluxo.Diario
                    ? ini.ToString("dd/MM/yyyy (ddd)", PtBr)
                    : ini.ToString("MMMM/yyyy", PtBr),
                EntradasRealizadas = R2(doPeriodo.Where(f => !f.Previsto).Sum(f => f.Entrada)),
                SaidasRealizadas = R2(doPeriodo.Where(f => !f.Previsto).Sum(f => f.Saida)),
                EntradasPrevistas = R2(doPeriodo.Where(f => f.Previsto).Sum(f => f.Entrada)),
                SaidasPrevistas = R2(doPeriodo.Where(f => f.Previsto).Sum(f => f.Saida)),
                Hoje = ini <= hoje && hoje <= fim,
                Futuro = ini > hoje
            };
            acumulado += linha.Saldo;
            linha.Acumulado = R2(acumulado);
            linhas.Add(linha);
            if (fim == DateOnly.MaxValue) break;
            ini = fim.AddDays(1);
        }

        // Realizado primeiro, depois o previsto; em cada um, as categorias de maior movimento.
        var categorias = fatos.GroupBy(f => (f.Previsto, f.Categoria))
            .Select(g => new CategoriaFluxo(g.Key.Categoria, R2(g.Sum(f => f.Entrada)), R2(g.Sum(f => f.Saida)), g.Key.Previsto))
            .OrderBy(c => c.Previsto).ThenByDescending(c => c.Entradas + c.Saidas).ThenBy(c => c.Categoria)
            .ToList();

        return new FluxoCaixa
        {
            De = de,
            Ate = ate,
            Agrupamento = agrupamento,
            SaldoInicial = R2(saldoInicial),
            PrevistoAntesReceber = R2(antesReceber),
            PrevistoAntesPagar = R2(antesPagar),
            VencidosReceber = R2(vencidosReceber),
            VencidosPagar = R2(vencidosPagar),
            Linhas = linhas,
            Categorias = categorias
        };
    }

    /// <summary>
    /// DRE gerencial do período. Vendas, devoluções e CMV por competência (data da venda, custo
    /// gravado no item ou, sem ele, o custo atual do produto); as demais receitas e despesas pelos
    /// movimentos das contas (regime de caixa), somados pelo grupo da DRE do plano de contas.
    /// Ficam fora: transferências entre contas, planos neutros (recebimentos de vendas do PDV) e
    /// baixas de títulos que nasceram de uma venda (a venda já está na receita).
    /// </summary>
    public Dre CalcularDre(DateOnly de, DateOnly ate)
    {
        if (ate < de) (de, ate) = (ate, de);
        var (ini, fim) = Periodo.EmUtc(de.ToDateTime(TimeOnly.MinValue), ate.ToDateTime(TimeOnly.MinValue));
        using var db = Banco.Criar();

        // ---- vendas (competência)
        var vendas = db.Vendas.AsNoTracking()
            .Where(v => v.Status == StatusVenda.Concluida && v.CriadoEm >= ini && v.CriadoEm < fim);
        var qtdVendas = vendas.Count();
        var receitaVendas = vendas.Sum(v => (decimal?)v.Total) ?? 0m;
        var itens = (from i in db.VendaItens.AsNoTracking()
                     join v in vendas on i.VendaId equals v.Id
                     join p in db.Produtos.AsNoTracking() on i.ProdutoId equals p.Id into pj
                     from p in pj.DefaultIfEmpty()
                     select new { i.Quantidade, i.CustoUnitario, Atual = p != null ? p.PrecoCusto : 0m })
                    .ToList();
        var cmvVendas = itens.Sum(i => i.Quantidade * (i.CustoUnitario ?? i.Atual));
        var itensSemCusto = itens.Count(i => i.CustoUnitario == null);

        // ---- devoluções do período: abatem a receita; o que volta ao estoque sai do CMV
        var devolucoes = db.Devolucoes.AsNoTracking().Where(d => d.CriadoEm >= ini && d.CriadoEm < fim);
        var valorDevolvido = devolucoes.Sum(d => (decimal?)d.Valor) ?? 0m;
        var custoDevolvido = (from di in db.DevolucaoItens.AsNoTracking()
                              join d in devolucoes on di.DevolucaoId equals d.Id
                              where di.VoltaEstoque
                              join vi in db.VendaItens.AsNoTracking() on di.VendaItemId equals (int?)vi.Id into vij
                              from vi in vij.DefaultIfEmpty()
                              join p in db.Produtos.AsNoTracking() on di.ProdutoId equals p.Id into pj
                              from p in pj.DefaultIfEmpty()
                              select new { di.Quantidade, Custo = vi != null ? vi.CustoUnitario : null, Atual = p != null ? p.PrecoCusto : 0m })
                             .ToList()
                             .Sum(x => x.Quantidade * (x.Custo ?? x.Atual));

        // ---- movimentos das contas (caixa), por plano e sentido
        var movimentos = (from m in db.MovimentosFinanceiros.AsNoTracking()
                          where m.Data >= de && m.Data <= ate && m.Transferencia == null
                                && (m.BaixaTituloId == null
                                    || !db.BaixasTitulo.Any(b => b.Id == m.BaixaTituloId && b.Titulo!.VendaId != null))
                          group m by new { m.PlanoContaId, m.Tipo } into g
                          select new { g.Key.PlanoContaId, g.Key.Tipo, Valor = g.Sum(x => x.Valor), Qtd = g.Count() })
                         .ToList();
        var planos = db.PlanoContas.AsNoTracking().ToDictionary(p => p.Id);
        var neutros = LerNeutros(db);

        // Valor de cada plano no sentido da sua natureza (receita: entradas − saídas; despesa: saídas − entradas).
        var porPlano = new Dictionary<int, decimal>();
        decimal semClassificacao = 0;
        var lancamentosSemPlano = 0;
        foreach (var m in movimentos)
        {
            var entrada = m.Tipo == TipoMovimentoFinanceiro.Entrada;
            if (m.PlanoContaId is not int pid || !planos.TryGetValue(pid, out var plano))
            {
                semClassificacao += entrada ? m.Valor : -m.Valor;
                lancamentosSemPlano += m.Qtd;
                continue;
            }
            if (neutros.Contem(pid)) continue;
            var valor = (plano.Natureza == NaturezaConta.Receita) == entrada ? m.Valor : -m.Valor;
            porPlano[pid] = porPlano.GetValueOrDefault(pid) + valor;
        }

        // Planos de um grupo com o valor assinado para a demonstração (receita +, despesa −).
        List<(PlanoConta Plano, decimal Valor)> DoGrupo(GrupoDre g) =>
            porPlano.Where(x => planos[x.Key].GrupoDre == g && x.Value != 0)
                .Select(x => (planos[x.Key], planos[x.Key].Natureza == NaturezaConta.Receita ? x.Value : -x.Value))
                .OrderBy(x => x.Item1.Codigo).ToList();

        var pReceita = DoGrupo(GrupoDre.ReceitaBruta);
        var pDeducoes = DoGrupo(GrupoDre.Deducoes);
        var pCompras = DoGrupo(GrupoDre.Cmv);
        var pOperacionais = DoGrupo(GrupoDre.DespesaOperacional);
        var pRecFin = DoGrupo(GrupoDre.ReceitaFinanceira);
        var pDespFin = DoGrupo(GrupoDre.DespesaFinanceira);
        var pNaoOper = DoGrupo(GrupoDre.NaoOperacional);
        var pImpostos = DoGrupo(GrupoDre.ImpostoLucro);

        var receitaBruta = R2(receitaVendas + pReceita.Sum(x => x.Valor));
        var deducoes = R2(valorDevolvido - pDeducoes.Sum(x => x.Valor));
        var receitaLiquida = receitaBruta - deducoes;
        var cmv = R2(cmvVendas - custoDevolvido);
        var lucroBruto = receitaLiquida - cmv;
        var despesasOperacionais = R2(-pOperacionais.Sum(x => x.Valor));
        var resultadoOperacional = lucroBruto - despesasOperacionais;
        var receitasFinanceiras = R2(pRecFin.Sum(x => x.Valor));
        var despesasFinanceiras = R2(-pDespFin.Sum(x => x.Valor));
        var resultadoFinanceiro = receitasFinanceiras - despesasFinanceiras;
        var naoOperacional = R2(pNaoOper.Sum(x => x.Valor) + semClassificacao);
        var antesImpostos = resultadoOperacional + resultadoFinanceiro + naoOperacional;
        var impostos = R2(-pImpostos.Sum(x => x.Valor));
        var resultadoLiquido = antesImpostos - impostos;
        // Compras de mercadorias não são o CMV (que vem do custo do que foi vendido): linha informativa.
        var compras = R2(-pCompras.Sum(x => x.Valor));

        decimal? Pct(decimal v) => receitaLiquida == 0 ? null : R2(v / receitaLiquida * 100m);
        decimal Margem(decimal v) => receitaLiquida == 0 ? 0m : R2(v / receitaLiquida * 100m);

        var linhas = new List<LinhaDre>();
        void Linha(string descricao, decimal valor, int nivel = 0, bool destaque = false, bool informativa = false) =>
            linhas.Add(new LinhaDre { Descricao = descricao, Valor = R2(valor), Percentual = Pct(valor), Nivel = nivel, Destaque = destaque, Informativa = informativa });
        void Planos(List<(PlanoConta Plano, decimal Valor)> lista)
        {
            foreach (var (p, v) in lista) Linha(p.ToString(), v, 1);
        }

        Linha(FinanceiroTextos.Grupo(GrupoDre.ReceitaBruta), receitaBruta, destaque: true);
        Linha("Vendas", receitaVendas, 1);
        Planos(pReceita);
        Linha(FinanceiroTextos.Grupo(GrupoDre.Deducoes), -deducoes);
        if (valorDevolvido != 0) Linha("Devoluções de vendas", -valorDevolvido, 1);
        Planos(pDeducoes);
        Linha("Receita líquida", receitaLiquida, destaque: true);
        Linha(FinanceiroTextos.Grupo(GrupoDre.Cmv), -cmv);
        Linha("Lucro bruto", lucroBruto, destaque: true);
        Linha(FinanceiroTextos.Grupo(GrupoDre.DespesaOperacional), -despesasOperacionais);
        Planos(pOperacionais);
        Linha("Resultado operacional", resultadoOperacional, destaque: true);
        Linha(FinanceiroTextos.Grupo(GrupoDre.ReceitaFinanceira), receitasFinanceiras);
        Planos(pRecFin);
        Linha(FinanceiroTextos.Grupo(GrupoDre.DespesaFinanceira), -despesasFinanceiras);
        Planos(pDespFin);
        Linha(FinanceiroTextos.Grupo(GrupoDre.NaoOperacional), naoOperacional);
        Planos(pNaoOper);
        if (semClassificacao != 0) Linha("Lançamentos sem plano de contas", semClassificacao, 1);
        Linha("Resultado antes dos impostos", antesImpostos, destaque: true);
        Linha(FinanceiroTextos.Grupo(GrupoDre.ImpostoLucro), -impostos);
        Planos(pImpostos);
        Linha("Resultado líquido", resultadoLiquido, destaque: true);
        if (compras != 0)
            Linha("Compras de mercadorias no período (informativo: o CMV vem do custo do que foi vendido)", -compras, informativa: true);

        return new Dre
        {
            De = de,
            Ate = ate,
            ReceitaBruta = receitaBruta,
            Deducoes = deducoes,
            ReceitaLiquida = receitaLiquida,
            Cmv = cmv,
            LucroBruto = lucroBruto,
            DespesasOperacionais = despesasOperacionais,
            ResultadoOperacional = resultadoOperacional,
            ResultadoFinanceiro = resultadoFinanceiro,
            NaoOperacional = naoOperacional,
            ResultadoAntesImpostos = antesImpostos,
            Impostos = impostos,
            ResultadoLiquido = resultadoLiquido,
            MargemBruta = Margem(lucroBruto),
            MargemOperacional = Margem(resultadoOperacional),
            MargemLiquida = Margem(resultadoLiquido),
            Vendas = qtdVendas,
            ItensSemCusto = itensSemCusto,
            LancamentosSemClassificacao = lancamentosSemPlano,
            ComprasMercadorias = compras,
            Linhas = linhas
        };
    }

    // =====================================================================
    // APOIO
    // =====================================================================

    /// <summary>Data de hoje no relógio local (os carimbos gravados são UTC).</summary>
    private static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Dinheiro em centavos: 2 casas, meio centavo para cima.</summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Texto aparado e cortado em <paramref name="max"/> caracteres; vazio ou só espaços vira null.
    /// </summary>
    private static string? Limpo(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var t = s.Trim();
        return t.Length <= max ? t : t[..max].TrimEnd();
    }

    /// <summary>Gravações do financeiro são da gestão: o perfil Caixa (e quem não tem a permissão) fica de fora.</summary>
    private static void ExigirGestao(AppDbContext db, int usuarioId) =>
        Permissao.Exigir(db, usuarioId, Perm.FinanceiroEditar, null,
            "O financeiro não está disponível para este usuário (perfil Caixa ou sem permissão).");

    /// <summary>Os planos neutros gravados em configuração por <see cref="GarantirPadroes"/>.</summary>
    private static PlanosNeutros LerNeutros(AppDbContext db)
    {
        var valores = db.Configuracoes.AsNoTracking()
            .Where(c => c.Chave == ChavePlanoRepassePdv || c.Chave == ChavePlanoDepositoCaixa)
            .ToDictionary(c => c.Chave, c => c.Valor);
        static int? Id(string? v) =>
            int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : null;
        return new PlanosNeutros(Id(valores.GetValueOrDefault(ChavePlanoRepassePdv)),
                                 Id(valores.GetValueOrDefault(ChavePlanoDepositoCaixa)));
    }

    /// <summary>Planos neutros (recebimentos de vendas do PDV), para as telas e a conciliação.</summary>
    public PlanosNeutros ObterPlanosNeutros()
    {
        using var db = Banco.Criar();
        return LerNeutros(db);
    }

    /// <summary>Adquirentes de cartão e carteiras que repassam as vendas do PDV à conta.</summary>
    private static readonly string[] Adquirentes =
    [
        "CIELO", "REDECARD", " REDE ", "STONE", "GETNET", "PAGSEGURO", "PAGBANK", "SAFRAPAY", "SUMUP",
        "MERCADO PAGO", "MERCADOPAGO", "SIPAG", "GRANITO", "INFINITEPAY", " VERO ", " BIN ", " TON "
    ];

    /// <summary>
    /// Sugere um plano neutro para a linha nova do extrato: crédito de adquirente (repasse das
    /// vendas no cartão/Pix da maquininha) ou depósito em dinheiro (o caixa do PDV levado ao banco);
    /// débito só quando é estorno da adquirente. O restante fica sem sugestão (o operador revisa).
    /// </summary>
    private static int? SugerirPlanoNeutro(TransacaoOfx t, PlanosNeutros neutros)
    {
        if (t.Valor == 0) return null;
        // Espaços nas pontas deixam casar as marcas curtas só como palavra (" REDE ", " TON ").
        var memo = " " + SemAcento(t.Memo).ToUpperInvariant() + " ";
        var adquirente = Adquirentes.Any(a => memo.Contains(a));
        if (t.Valor < 0)
            return adquirente && (memo.Contains("ESTORNO") || memo.Contains("CHARGEBACK") || memo.Contains("CANCEL"))
                ? neutros.RepassePdv : null;
        if (adquirente || memo.Contains("ANTECIPACAO") || memo.Contains("VENDAS CARTAO") || memo.Contains("LIQUIDACAO CARTAO"))
            return neutros.RepassePdv;
        if ((memo.Contains("DEPOSITO") || memo.Contains(" DEP ")) && (memo.Contains("DINH") || memo.Contains("ESPECIE")))
            return neutros.DepositoCaixa;
        return null;
    }

    private static string SemAcento(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
