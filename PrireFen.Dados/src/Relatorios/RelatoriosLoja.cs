using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Dados.Relatorios;

/// <summary>
/// A página de relatórios: um ponto de entrada só (<see cref="Gerar"/>). O relatório de vendas por dia
/// é montado aqui num <see cref="RelatorioComGrafico"/>; os demais vêm do <see cref="RelatorioServico"/>.
/// </summary>
public static class RelatoriosLoja
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Formas de pagamento que viram coluna própria, na ordem do relatório de vendas por dia.</summary>
    private static readonly (FormaPagamento Forma, string Nome)[] Formas =
    {
        (FormaPagamento.Dinheiro, "Dinheiro"), (FormaPagamento.Pix, "Pix"), (FormaPagamento.Debito, "Débito"),
        (FormaPagamento.Credito, "Crédito"), (FormaPagamento.Fiado, "Fiado")
    };

    /// <summary>Para o menu da página: o que cada opção faz e se pede datas.</summary>
    public static readonly IReadOnlyList<CatalogoRelatorios.Info> Simples = new[]
    {
        new CatalogoRelatorios.Info(TipoRelatorio.VendasPorDia, "Vendas do período", "Quanto vendeu em cada dia e em cada forma de pagamento, com gráfico.", UsaDatas: true),
        new CatalogoRelatorios.Info(TipoRelatorio.Vendas, "Lista de vendas", "Cada venda do período, com forma de pagamento e situação.", UsaDatas: true),
        new CatalogoRelatorios.Info(TipoRelatorio.ProdutosVendidos, "Mais vendidos", "Quantidade e valor vendido de cada produto, com lucro quando há custo.", UsaDatas: true),
        new CatalogoRelatorios.Info(TipoRelatorio.PosicaoEstoque, "Estoque atual", "Quanto tem de cada produto agora e quanto vale."),
        new CatalogoRelatorios.Info(TipoRelatorio.ListaCompras, "O que repor", "Produtos no mínimo ou abaixo, com quanto comprar."),
        new CatalogoRelatorios.Info(TipoRelatorio.Movimentacoes, "Movimentações de estoque", "Chegou, saiu, corrigido e vendido, com quem fez.", UsaDatas: true),
        new CatalogoRelatorios.Info(TipoRelatorio.Caixas, "Fechamentos de caixa", "Abertura, fechamento, esperado, contado e diferença de cada caixa.", UsaDatas: true),
        new CatalogoRelatorios.Info(TipoRelatorio.Fiado, "Fiado a receber", "Quem está devendo e quanto."),
    };

    /// <summary>O relatório escolhido para o período informado.</summary>
    public static Relatorio Gerar(TipoRelatorio tipo, DateTime de, DateTime ate)
    {
        // Só o de vendas por dia é montado aqui; o resto vai para o serviço de relatórios.
        if (tipo != TipoRelatorio.VendasPorDia) return new RelatorioServico().Gerar(tipo, de, ate);

        // Equal dates are allowed and give a single-day report.
        if (ate < de) throw new RegraNegocioException("A data final é anterior à inicial.");

        // O período não pode passar de 10 anos.
        if ((ate - de).TotalDays > 3660) throw new RegraNegocioException("Período máximo: 10 anos.");

        // Leitura com tempo limitado: um relatório longo não segura a base.
        var rel = LeituraLimitada.Executar(LeituraLimitada.RelatorioSegundos, db => VendasPorDia(db, de.Date, ate.Date));
        rel.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";

        return rel;
    }

    /// <summary>
    /// "Vendas do período": tabela por dia com as formas de pagamento, devoluções e total vendido, e gráfico.
    /// </summary>
    /// <remarks>
    /// O servidor agrega por dia e hora UTC; a conversão para o dia local e o agrupamento final são feitos
    /// em memória. As formas de pagamento vêm de PAGAMENTOS; as vendas sem registro ali entram pela forma
    /// de pagamento gravada na própria venda.
    /// </remarks>
    internal static RelatorioComGrafico VendasPorDia(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        var baseQ = db.Vendas.AsNoTracking().Where(v => v.Status == StatusVenda.Concluida && v.CriadoEm >= ini && v.CriadoEm < fim);
        // Grouping by UTC date and hour lets each bucket move to its local day in memory. For
        // example, a sale at 01:30 UTC on the 10th falls on the 9th at UTC-3.
        var porDiaHora = baseQ
            .GroupBy(v => new { Dia = v.CriadoEm.Date, v.CriadoEm.Hour })
            .Select(g => new { g.Key.Dia, g.Key.Hour, Total = g.Sum(v => v.Total), Qtd = g.Count() })
            .ToList()
            .GroupBy(x => Local(x.Dia, x.Hour))
            .ToDictionary(
                g => g.Key,
                g => (Total: g.Sum(x => x.Total), Qtd: g.Sum(x => x.Qtd)));

        var porDiaHoraForma = db.VendaPagamentos.AsNoTracking().Where(p => p.Venda.Status == StatusVenda.Concluida && p.Venda.CriadoEm >= ini && p.Venda.CriadoEm < fim)
            .GroupBy(p => new { Dia = p.Venda.CriadoEm.Date, p.Venda.CriadoEm.Hour, p.Forma })
            .Select(g => new { g.Key.Dia, g.Key.Hour, Forma = g.Key.Forma, Valor = g.Sum(p => p.Valor) })
            .ToList();
        // Sales with no PAGAMENTOS rows are counted once under the payment form stored on the sale
        // itself, so they still appear in a column.
        var semPagamento = baseQ.Where(v => !v.Pagamentos.Any())
            .GroupBy(v => new { Dia = v.CriadoEm.Date, v.CriadoEm.Hour, Forma = v.FormaPagamento })
            .Select(g => new { g.Key.Dia, g.Key.Hour, Forma = g.Key.Forma, Valor = g.Sum(v => v.Total) })
            .ToList();
        // Both sources are merged before regrouping, so one local day and form gets a single
        // summed value.
        var porDiaForma = porDiaHoraForma.Concat(semPagamento).GroupBy(x => (Dia: Local(x.Dia, x.Hour), Forma: x.Forma))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Valor));

        // Returns are filtered by their own date and not by the sale's date or status.
        var porDiaDev = db.Devolucoes.AsNoTracking().Where(d => d.CriadoEm >= ini && d.CriadoEm < fim)
            .GroupBy(d => new { Dia = d.CriadoEm.Date, d.CriadoEm.Hour })
            .Select(g => new { g.Key.Dia, g.Key.Hour, Valor = g.Sum(d => d.Valor) })
            .ToList()
            .GroupBy(x => Local(x.Dia, x.Hour))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Valor));

        var rel = new RelatorioComGrafico
        {
            Titulo = "Vendas do período",
            Periodo = de == ate ? $"Dia {de:dd/MM/yyyy}" : $"Período de {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}",
            TituloGrafico = "Vendido por dia"
        };
        // The column order must match the cell order built for each row and for the total row:
        // Dia, Vendas, one column per form, Outras, Devoluções, Vendido.
        rel.Colunas.Add(new Coluna("Dia", Formato.Data, 1.1));
        rel.Colunas.Add(new Coluna("Vendas", Formato.Inteiro, 0.7));
        foreach (var (_, nome) in Formas) rel.Colunas.Add(new Coluna(nome, Formato.Moeda, 0.9));
        rel.Colunas.Add(new Coluna("Outras", Formato.Moeda, 0.8));
        rel.Colunas.Add(new Coluna("Devoluções", Formato.Moeda, 0.9));
        rel.Colunas.Add(new Coluna("Vendido", Formato.Moeda, 1.0));

        var conhecidas = Formas.Select(f => f.Forma).ToHashSet();
        var porForma = new decimal[Formas.Length];
        decimal totalOutras = 0, totalDevolucoes = 0, totalDev = 0, vendidoLiquido = 0, bruto = 0;
        int qtd = 0;

        // A day with only returns still gets a row, with zero sales and count from the default
        // tuple.
        foreach (var dia in porDiaHora.Keys.Concat(porDiaDev.Keys).Distinct().OrderBy(d => d))
        {
            var (total, vendas) = porDiaHora.GetValueOrDefault(dia);
            var dev = porDiaDev.GetValueOrDefault(dia);
            var linha = new List<object?> { dia, vendas };
            for (int i = 0; i < Formas.Length; i++)
            {
                var val = porDiaForma.GetValueOrDefault((dia, Formas[i].Forma));
                porForma[i] += val;
                linha.Add(val);
            }
            // Forms missing from Formas are summed into the Outras column.
            var outras = porDiaForma.Where(x => x.Key.Dia == dia && !conhecidas.Contains(x.Key.Forma)).Sum(x => x.Value);
            linha.AddRange(new object?[] { outras, dev, total - dev });
            rel.Linhas.Add(linha.ToArray());
            totalOutras += outras; totalDevolucoes += dev; vendidoLiquido += total - dev; bruto += total; qtd += vendas;
        }
        rel.TotalLinhas = rel.Linhas.Count;
        // The total row is added only when at least one row exists.
        if (rel.Linhas.Count > 0) rel.LinhaTotal = new object?[] { "Total", qtd }.Concat(porForma.Cast<object?>())
            .Concat(new object?[] { totalOutras, totalDevolucoes, vendidoLiquido }).ToArray();

        // Periods longer than 62 days are charted by month. For example, 1 Jan to 5 Mar spans 63
        // days.
        var agrupaMes = (ate - de).TotalDays > 62;
        if (agrupaMes)
        {
            // The loop starts on the first of de's month so that month is charted. Because m <=
            // ate, ate's month is included too.
            for (var m = new DateTime(de.Year, de.Month, 1); m <= ate; m = m.AddMonths(1))
                rel.Grafico.Add(new PontoGrafico(m.ToString("MMM/yy", PtBr),
                    porDiaHora.Where(x => x.Key.Year == m.Year && x.Key.Month == m.Month).Sum(x => x.Value.Total) -
                    porDiaDev.Where(x => x.Key.Year == m.Year && x.Key.Month == m.Month).Sum(x => x.Value)));
        }
        else
        {
            // Every day in the range gets a point, and days without sales or returns are 0.
            for (var d = de; d <= ate; d = d.AddDays(1)) rel.Grafico.Add(new PontoGrafico(d.ToString("dd/MM", PtBr), porDiaHora.GetValueOrDefault(d).Total - porDiaDev.GetValueOrDefault(d)));
        }
        // Período longo agrupado por mês: o título do gráfico diz a escala.
        if (agrupaMes) rel.TituloGrafico = "Vendido por mês";

        rel.Resumo.Add(("Vendido (menos devoluções)", M(vendidoLiquido)));
        rel.Resumo.Add(("Vendas", qtd.ToString("N0", PtBr)));
        // The guard avoids dividing by zero. The average uses the gross total, before returns.
        if (qtd > 0) rel.Resumo.Add(("Valor médio por venda", M(Math.Round(bruto / qtd, 2))));
        // Forms that total zero are left out of the summary.
        for (int i = 0; i < Formas.Length; i++) if (porForma[i] != 0) rel.Resumo.Add((Formas[i].Nome, M(porForma[i])));
        if (totalOutras != 0) rel.Resumo.Add(("Outras formas", M(totalOutras)));
        if (totalDevolucoes != 0) rel.Resumo.Add(("Devoluções", M(totalDevolucoes)));

        return rel;
    }

    /// <summary>Dia (em UTC, como veio do servidor) + hora UTC, convertidos para o dia local.</summary>
    private static DateTime Local(DateTime diaUtc, int hora) => DateTime.SpecifyKind(diaUtc.Date.AddHours(hora), DateTimeKind.Utc).ToLocalTime().Date;

    private static string M(decimal v) => v.ToString("C2", PtBr);
}
