using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Dados.Relatorios;

/// <summary>
/// Relatórios da loja: tudo é DADO. O serviço monta a tabela; quem mostra (tela)
/// e quem grava (Excel, CSV, impressão) só leem. Sem isso, acrescentar um formato
/// de saída obrigaria a tocar nesta consulta, e ela duplicaria em cada um.
///
/// Cada relatório roda numa sessão só dele e nunca grava — é o jeito de olhar o
/// banco sem arriscar alterar nada. O período é sempre limitado (máx. 10 anos):
/// relatório sem fim é o que leva o aparelho humilde à parada.
/// </summary>
public partial class RelatorioServico
{
    /// <summary>Nunca monta na tela mais que isto, mesmo se a loja tem 10 anos de venda.</summary>
    internal static int Limite { get; set; } = 50_000;

    /// <summary>
    /// The period is checked before any query, even for reports that ignore the dates.
    /// </summary>
    public Relatorio Gerar(TipoRelatorio tipo, DateTime de, DateTime ate)
    {
        if (ate < de)
            throw new RegraNegocioException("A data final é anterior à inicial.");
        // 3660 days is 10 × 366, so ten full years pass even with leap days. TotalDays counts the
        // time of day too, so a range a few hours past that limit is refused.
        if ((ate - de).TotalDays > 3660)
            throw new RegraNegocioException("Período máximo: 10 anos.");

        var r = tipo switch
        {
            TipoRelatorio.Vendas => Vendas(de, ate),
            TipoRelatorio.ProdutosVendidos => ProdutosVendidos(de, ate),
            TipoRelatorio.Caixas => Caixas(de, ate),
            TipoRelatorio.PosicaoEstoque => PosicaoEstoque(),
            TipoRelatorio.Movimentacoes => Movimentacoes(de, ate),
            TipoRelatorio.HistoricoPrecos => HistoricoPrecos(de, ate),
            TipoRelatorio.Auditoria => LogAuditoria(de, ate),
            TipoRelatorio.ListaCompras => ListaCompras(),
            TipoRelatorio.Fiado => Fiado(),
            _ => throw new ArgumentOutOfRangeException(nameof(tipo)),
        };

        // A missing company name becomes an empty string, so exporters never get null.
        r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
        return r;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Cada relatório lê o limite ANTES de buscar — este método só dá acabamento:
    /// o cabeçalho diz quantas linhas havia de verdade, que sem isso o total
    /// pareceria bater com a lista mostrada.
    /// </summary>
    private static Relatorio Ler(Func<AppDbContext, Relatorio> montar)
    {
        var r = LeituraLimitada.Executar(LeituraLimitada.RelatorioSegundos, montar);
        // If the count came back below what the list holds, the list wins. The header then never
        // claims fewer rows than it shows.
        if (r.TotalLinhas < r.Linhas.Count) r.TotalLinhas = r.Linhas.Count;

        // The warning goes in at position 0 so it heads the summary, ahead of the report's own
        // entries. Example: with Limite at 50,000 and 62,000 matching rows, it reads "a lista
        // mostra 50.000 de 62.000 linhas".
        if (r.TotalLinhas > r.Linhas.Count)
            r.Resumo.Insert(0, ("Atenção", $"a lista mostra {N(r.Linhas.Count)} de {N(r.TotalLinhas)} linhas; os totais abaixo são de todas"));

        return r;
    }

    private static string TextoPeriodo(DateTime de, DateTime ate)
        => de.Date == ate.Date ? $"Dia {de:dd/MM/yyyy}" : $"Período de {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}";

    /// <summary>
    /// pt-BR currency uses a comma for decimals and a dot for thousands, as in "R$ 1.234,56".
    /// </summary>
    private static string M(decimal v) => v.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Whole numbers use pt-BR grouping: 50000 prints as "50.000".
    /// </summary>
    private static string N(int v) => v.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));

    // ------------------------------------------------------------------

    private static Relatorio Vendas(DateTime de, DateTime ate) => Ler(db => Vendas(db, de, ate));

    private static Relatorio Vendas(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        // The period is half-open, with >= ini and < fim, so a record stamped exactly at fim is
        // left out.
        IQueryable<Venda> vendas = db.Vendas.AsNoTracking().Where(v => v.CriadoEm >= ini && v.CriadoEm < fim);
        // Ordering by Id before Take makes the cut repeatable: the lowest ids in the period are
        // the ones listed.
        var linhas = vendas.OrderBy(v => v.Id).Take(Limite)
            .Select(v => new
            {
                v.Id,
                v.CriadoEm,
                Vendedor = v.Usuario.Nome,
                Cliente = v.Cliente,
                v.FormaPagamento,
                Formas = v.Pagamentos.OrderByDescending(p => p.Valor).Select(p => p.Forma).ToList(),
                Itens = v.Itens.Count,
                v.Subtotal,
                v.Desconto,
                v.Total,
                v.Status,
                v.MotivoCancelamento,
            })
            .ToList();

        var r = new Relatorio
        {
            Titulo = "Relatório de vendas",
            Periodo = TextoPeriodo(de, ate),
        };
        r.Colunas.AddRange(
        [
            new("Nº", Formato.Inteiro, 0.6), new("Data/hora", Formato.DataHora, 1.3),
            new("Vendedor", Formato.Texto, 1.3), new("Cliente", Formato.Texto, 1.3),
            new("Pagamento", Formato.Texto, 1.2), new("Itens", Formato.Inteiro, 0.5),
            new("Subtotal", Formato.Moeda, 0.9), new("Desconto", Formato.Moeda, 0.8),
            new("Total", Formato.Moeda, 0.9), new("Situação", Formato.Texto, 1.4),
        ]);

        foreach (var v in linhas)
        {
            r.Linhas.Add(
            [
                v.Id, v.CriadoEm, v.Vendedor, v.Cliente,
                TextoPagamento(v.FormaPagamento, v.Formas),
                v.Itens, v.Subtotal, v.Desconto, v.Total,
                v.Status == StatusVenda.Cancelada ? $"Cancelada: {v.MotivoCancelamento}" : "Concluída",
            ]);
        }

        // Totais do PERÍodo todo: uma agregação só, não soma página a página.
        var porStatus = vendas.GroupBy(v => v.Status).Select(g => new
        {
            Status = g.Key,
            Qtd = g.Count(),
            Total = g.Sum(v => v.Total),
            Desconto = g.Sum(v => v.Desconto),
        }).ToList();

        // This counts every status, matching the list, which does not filter by status.
        r.TotalLinhas = porStatus.Sum(s => s.Qtd);
        var concluidas = porStatus.FirstOrDefault(s => s.Status == StatusVenda.Concluida);
        int qtdVendas = concluidas?.Qtd ?? 0;
        decimal faturado = concluidas?.Total ?? 0;

        r.Resumo.Add(("Vendas concluídas", N(qtdVendas)));
        r.Resumo.Add(("Faturamento", M(faturado)));
        // The zero guard covers a period with no completed sale. Example: 1,000.00 over 8 sales
        // gives 125.00.
        r.Resumo.Add(("Ticket médio", M(qtdVendas > 0 ? faturado / qtdVendas : 0)));
        r.Resumo.Add(("Descontos concedidos", M(concluidas?.Desconto ?? 0)));
        r.Resumo.Add(("Vendas canceladas", $"{N(r.TotalLinhas - qtdVendas)} ({M(porStatus.Where(s => s.Status == StatusVenda.Cancelada).Sum(s => s.Total))})"));

        // Por forma de pagamento: quanto da receita chegou por cada meio.
        // A venda entra pela forma PRINCIPAL se não tem partes (caso comum),
        // pelas partes se tem — somar dos dois lados deixaria venda contada a mais.
        var concluidasV = vendas.Where(v => v.Status == StatusVenda.Concluida);

        var semPartes = concluidasV.Where(v => !v.Pagamentos.Any())
            .GroupBy(v => v.FormaPagamento)
            .Select(g => new { Forma = g.Key, Total = g.Sum(v => v.Total), Vendas = g.Count() })
            .ToList();

        var porForma = db.VendaPagamentos.AsNoTracking()
            .Join(concluidasV, p => p.VendaId, v => v.Id, (p, v) => new { p, v })
            .GroupBy(x => x.p.Forma, x => x.p)
            .Select(g => new { Forma = g.Key, Total = g.Sum(p => p.Valor), Vendas = g.Select(p => p.VendaId).Distinct().Count() })
            .ToList();

        // Forms from split sales and from single-form sales are merged here, so each form appears
        // once with both contributions added.
        foreach (var g in porForma.Concat(semPartes).GroupBy(x => x.Forma).OrderBy(g => g.Key))
            r.Resumo.Add(($"  {FormaPagamentoTexto.Nome(g.Key)}",
                          $"{M(Math.Round(g.Sum(x => x.Total), 2))} ({g.Sum(x => x.Vendas)} venda(s))"));

        // Only sales whose parts use more than one distinct form count as combined. A sale split
        // into two parts of the same form does not.
        int combinadas = db.VendaPagamentos.AsNoTracking()
            .Where(p => concluidasV.Any(v => v.Id == p.VendaId))
            .GroupBy(p => p.VendaId)
            .Count(g => g.Select(p => p.Forma).Distinct().Count() > 1);
        if (combinadas > 0)
            r.Resumo.Add(("  Pagamento combinado", $"{combinadas} venda(s) — contadas em cada forma usada"));

        return r;
    }

    private static string TextoPagamento(FormaPagamento principal, List<FormaPagamento> formas)
    {
        var usadas = formas.Distinct().ToList();
        // With no parts the principal form is used. If every part has the same form, that one form
        // is shown with no " + ".
        if (usadas.Count <= 1) return FormaPagamentoTexto.Nome(usadas.Count == 1 ? usadas[0] : principal);
        return string.Join(" + ", usadas.Select(FormaPagamentoTexto.Nome));
    }

    // ------------------------------------------------------------------

    private static Relatorio ProdutosVendidos(DateTime de, DateTime ate) => Ler(db => ProdutosVendidos(db, de, ate));

    /// <summary>
    /// Mais vendidos: quantidade e valor de cada produto nas vendas concluídas do período, do maior
    /// valor para o menor. O lucro só soma os itens com custo gravado; os sem custo ficam de fora
    /// da conta (não viram custo zero) e aparecem à parte no resumo.
    /// </summary>
    private static Relatorio ProdutosVendidos(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        var itens = db.VendaItens.AsNoTracking()
            .Where(i => i.Venda!.Status == StatusVenda.Concluida && i.Venda.CriadoEm >= ini && i.Venda.CriadoEm < fim);

        var porProduto = itens.GroupBy(i => i.ProdutoId).Select(g => new
        {
            ProdutoId = g.Key,
            Qtd = g.Sum(i => i.Quantidade),
            Total = g.Sum(i => i.Total),
            ComCusto = g.Where(i => i.CustoUnitario != null).Sum(i => (decimal?)i.Total) ?? 0,
            Custo = g.Where(i => i.CustoUnitario != null).Sum(i => (decimal?)(i.Quantidade * i.CustoUnitario)) ?? 0,
        });

        var linhas = porProduto.OrderByDescending(x => x.Total).ThenBy(x => x.ProdutoId).Take(Limite).ToList();
        var ids = linhas.Select(x => x.ProdutoId).ToList();
        var produtos = db.Produtos.AsNoTracking().Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Codigo, p.Nome, p.Unidade, Categoria = p.Categoria != null ? p.Categoria.Nome : null })
            .ToDictionary(p => p.Id);

        var r = new Relatorio
        {
            Titulo = "Produtos mais vendidos",
            Periodo = TextoPeriodo(de, ate),
        };
        r.Colunas.AddRange(
        [
            new("Código", Formato.Texto, 0.9), new("Produto", Formato.Texto, 2.6),
            new("Categoria", Formato.Texto, 1.2), new("Un", Formato.Texto, 0.5),
            new("Qtd", Formato.Quantidade, 0.8), new("Vendido", Formato.Moeda, 1.0),
            new("Lucro", Formato.Moeda, 1.0), new("Margem", Formato.Percentual, 0.8),
        ]);

        foreach (var x in linhas)
        {
            produtos.TryGetValue(x.ProdutoId, out var p);
            // Sem nenhum item com custo, lucro e margem ficam em branco.
            decimal? lucro = x.ComCusto > 0 ? x.ComCusto - x.Custo : null;
            decimal? margem = lucro is { } l ? Math.Round(l / x.ComCusto * 100, 1) : null;
            r.Linhas.Add(
            [
                p?.Codigo, p?.Nome ?? $"Produto {x.ProdutoId}", p?.Categoria, p?.Unidade,
                x.Qtd, x.Total, lucro, margem,
            ]);
        }

        // Totais do período todo, não só do que coube na lista.
        var geral = itens.GroupBy(_ => 1).Select(g => new
        {
            Total = g.Sum(i => i.Total),
            ComCusto = g.Where(i => i.CustoUnitario != null).Sum(i => (decimal?)i.Total) ?? 0,
            Custo = g.Where(i => i.CustoUnitario != null).Sum(i => (decimal?)(i.Quantidade * i.CustoUnitario)) ?? 0,
        }).FirstOrDefault();

        r.TotalLinhas = porProduto.Count();
        r.Resumo.Add(("Produtos vendidos", N(r.TotalLinhas)));
        r.Resumo.Add(("Valor vendido", M(geral?.Total ?? 0)));
        if (geral is { ComCusto: > 0 })
        {
            r.Resumo.Add(("Lucro estimado", $"{M(geral.ComCusto - geral.Custo)} (sobre {M(geral.ComCusto)} com custo cadastrado)"));
            r.Resumo.Add(("Margem", (Math.Round((geral.ComCusto - geral.Custo) / geral.ComCusto * 100, 1)).ToString("N1", CultureInfo.GetCultureInfo("pt-BR")) + "%"));
        }
        if (geral is not null && geral.Total - geral.ComCusto != 0)
            r.Resumo.Add(("Vendido sem custo (fora do lucro)", M(geral.Total - geral.ComCusto)));
        return r;
    }

    private static Relatorio Caixas(DateTime de, DateTime ate) => Ler(db => Caixas(db, de, ate));

    /// <summary>
    /// Os fechamentos do período, com o que mais interessa de ler de uma vez:
    /// quanto era pra estar na gaveta, quanto estava e em que sobrou/faltou.
    /// </summary>
    private static Relatorio Caixas(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        var linhas = db.Caixas.AsNoTracking()
            .Where(c => c.CriadoEm >= ini && c.CriadoEm < fim)
            .OrderBy(c => c.Id)
            .Select(c => new
            {
                c.Id,
                c.CriadoEm,
                c.FechadoEm,
                c.Terminal,
                Abriu = c.UsuarioAbertura.Nome,
                Fechou = c.UsuarioFechamento != null ? c.UsuarioFechamento.Nome : null,
                c.ValorAbertura,
                Vendas = c.Vendas.Where(v => v.Status == StatusVenda.Concluida).Sum(v => (decimal?)v.Total) ?? 0,
                c.ValorEsperado,
                c.ValorContado,
            })
            .Take(Limite)
            .ToList();

        var r = new Relatorio
        {
            Titulo = "Fechamentos de caixa",
            Periodo = TextoPeriodo(de, ate),
        };
        r.Colunas.AddRange(
        [
            new("Nº", Formato.Inteiro, 0.5), new("Abertura", Formato.DataHora, 1.2),
            new("Fechamento", Formato.DataHora, 1.2), new("Computador", Formato.Texto, 1.1),
            new("Aberto por", Formato.Texto, 1.1), new("Fechado por", Formato.Texto, 1.1),
            new("Troco inicial", Formato.Moeda, 0.9), new("Vendas", Formato.Moeda, 1.0),
            new("Esperado (dinheiro)", Formato.Moeda, 1.0), new("Contado", Formato.Moeda, 0.9),
            new("Diferença", Formato.Moeda, 0.9),
        ]);

        foreach (var c in linhas)
            r.Linhas.Add(new object?[]
            {
                c.Id, c.CriadoEm, c.FechadoEm, c.Terminal, c.Abriu, c.Fechou ?? "(aberto)",
                c.ValorAbertura, c.Vendas, c.ValorEsperado, c.ValorContado,
                c.ValorContado - c.ValorEsperado,
            });

        var fechados = linhas.Where(c => c.FechadoEm != null).ToList();
        r.Resumo.Add(("Caixas no período", $"{linhas.Count} ({linhas.Count - fechados.Count} aberto(s))"));
        r.Resumo.Add(("Total vendido", M(linhas.Sum(c => c.Vendas))));
        // Only closed registers enter the sum, and a missing value counts as zero there.
        r.Resumo.Add(("Soma das diferenças", M(fechados.Sum(c => c.ValorContado.GetValueOrDefault() - c.ValorEsperado.GetValueOrDefault()))));

        return r;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// A posição fica no detalhe do item, não em "só abaixo do mínimo": o resumo
    /// pede contagem separada, e as duas querem ficar alinhadas.
    /// </summary>
    private static Relatorio PosicaoEstoque() => Ler(PosicaoEstoque);

    private static Relatorio PosicaoEstoque(AppDbContext db)
    {
        // ?? -1 keeps the filter a plain integer comparison when ProdutoId returns null.
        int itemAvulso = ItemAvulso.ProdutoId(db) ?? -1;

        // A linha do avulso fica de fora: o inventário é fixo e não zera entre
        // fechamentos, então listá-la e somar seu valor inflaria o patrimônio
        // da loja com o acumulado de vários caixas sem nenhuma volta.
        IQueryable<Produto> q = db.Produtos.AsNoTracking().Where(p => p.Ativo && p.Id != itemAvulso);

        var lista = q.Include(p => p.Categoria).OrderBy(p => p.Nome).Take(Limite).ToList();
        ProdutoRegras.PreencherEntrada(db, lista);

        // Contados do conjunto INTEIRO numa agregação só, não o que coube na lista.
        int abaixo = ProdutoRegras.ParaRepor(db, q).Count();

        var r = new Relatorio
        {
            Titulo = "Posição de estoque",
            Periodo = $"Posição em {DateTime.Now:dd/MM/yyyy HH:mm}",
        };
        r.Colunas.AddRange(
        [
            new("Código", Formato.Texto, 0.9), new("Produto", Formato.Texto, 2.8),
            new("Categoria", Formato.Texto, 1.2), new("Un", Formato.Texto, 0.5),
            new("Saldo", Formato.Quantidade, 0.8), new("Mínimo", Formato.Quantidade, 0.8),
            new("Custo", Formato.Moeda, 0.8), new("Venda", Formato.Moeda, 0.8),
            new("Valor (custo)", Formato.Moeda, 1.0), new("Valor (venda)", Formato.Moeda, 1.0),
            new("Situação", Formato.Texto, 0.7),
        ]);

        foreach (var p in lista)
        {
            r.Linhas.Add(
            [
                p.Codigo, p.Nome, p.Categoria?.Nome, p.Unidade,
                p.EstoqueAtual, p.EstoqueMinimo, p.PrecoCusto, p.PrecoVenda,
                p.EstoqueAtual * p.PrecoCusto, p.EstoqueAtual * p.PrecoVenda,
                p.EstoqueBaixo ? "Repor" : "OK",
            ]);
        }

        // O valor do estoque sai do banco, não da página: agregar sobre o que
        // coube na tela daria um patrimônio errado e jurado em PDF.
        var resumo = q.GroupBy(_ => 1).Select(g => new
        {
            Qtd = g.Count(),
            Custo = g.Sum(p => p.EstoqueAtual * p.PrecoCusto),
            Venda = g.Sum(p => p.EstoqueAtual * p.PrecoVenda),
        }).FirstOrDefault();

        r.TotalLinhas = resumo?.Qtd ?? 0;
        r.Resumo.Add(("Produtos ativos", N(r.TotalLinhas)));
        r.Resumo.Add(("Abaixo do mínimo", N(abaixo)));
        r.Resumo.Add(("Valor do estoque (custo)", M(resumo?.Custo ?? 0)));
        r.Resumo.Add(("Valor do estoque (venda)", M(resumo?.Venda ?? 0)));
        return r;
    }

    private static Relatorio Movimentacoes(DateTime de, DateTime ate) => Ler(db => Movimentacoes(db, de, ate));

    private static Relatorio Movimentacoes(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        IQueryable<MovimentoEstoque> q = db.MovimentosEstoque.AsNoTracking()
            .Where(m => m.CriadoEm >= ini && m.CriadoEm < fim);

        // Mais recentes primeiro no corte do limite: um dia volumoso deixaria
        // prefixo do mais antigo, e o do fim do dia sumiria sem aviso.
        var linhas = q.Include(m => m.Produto).Include(m => m.Usuario)
            .OrderByDescending(m => m.Id).Take(Limite).ToList();
        // The newest rows are taken for the cut, then reversed so the list still reads oldest
        // first.
        linhas.Reverse();

        var r = new Relatorio
        {
            Titulo = "Movimentações de estoque",
            Periodo = TextoPeriodo(de, ate),
        };
        r.Colunas.AddRange(
        [
            new("Data/hora", Formato.DataHora, 1.2), new("Tipo", Formato.Texto, 0.7),
            new("Código", Formato.Texto, 0.8), new("Produto", Formato.Texto, 2.2),
            new("Qtd", Formato.Quantidade, 0.7), new("Saldo antes", Formato.Quantidade, 0.8),
            new("Saldo depois", Formato.Quantidade, 0.8), new("Custo un.", Formato.Moeda, 0.8),
            new("Documento", Formato.Texto, 0.9), new("Usuário", Formato.Texto, 1.0),
            new("Origem", Formato.Texto, 0.7), new("Observação", Formato.Texto, 1.4),
        ]);

        foreach (var m in linhas)
            r.Linhas.Add(
            [
                m.CriadoEm,
                m.Tipo == TipoMovimento.Saida ? "Saída" : m.Tipo.ToString(),
                m.Produto.Codigo, m.Produto.Nome,
                m.Quantidade, m.SaldoAnterior, m.SaldoPosterior,
                m.CustoUnitario, m.Documento, m.Usuario?.Nome, m.Origem, m.Observacao,
            ]);

        var porTipo = q.GroupBy(m => m.Tipo).Select(g => new { Tipo = g.Key, Qtd = g.Count() }).ToList();

        r.TotalLinhas = porTipo.Sum(t => t.Qtd);
        r.Resumo.Add(("Movimentos", N(r.TotalLinhas)));

        foreach (var t in porTipo.OrderBy(t => t.Tipo))
            r.Resumo.Add(($"  {(t.Tipo == TipoMovimento.Saida ? "Saídas" : t.Tipo == TipoMovimento.Entrada ? "Entradas" : "Ajustes")}", N(t.Qtd)));

        return r;
    }

    private static Relatorio HistoricoPrecos(DateTime de, DateTime ate) => Ler(db => HistoricoPrecos(db, de, ate));

    private static Relatorio HistoricoPrecos(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        IQueryable<HistoricoPreco> q = db.HistoricoPrecos.AsNoTracking()
            .Where(h => h.CriadoEm >= ini && h.CriadoEm < fim);

        var linhas = q.Include(h => h.Produto).OrderBy(h => h.Id).Take(Limite).ToList();

        var r = new Relatorio
        {
            Titulo = "Histórico de preços",
            Periodo = TextoPeriodo(de, ate),
        };
        r.Colunas.AddRange(
        [
            new("Data/hora", Formato.DataHora, 1.2), new("Código", Formato.Texto, 0.8),
            new("Produto", Formato.Texto, 2.5), new("Custo antes", Formato.Moeda, 0.9),
            new("Custo novo", Formato.Moeda, 0.9), new("Venda antes", Formato.Moeda, 0.9),
            new("Venda nova", Formato.Moeda, 0.9), new("Variação venda", Formato.Percentual, 0.9),
        ]);

        foreach (var h in linhas)
            r.Linhas.Add(
            [
                h.CriadoEm, h.Produto.Codigo, h.Produto.Nome,
                h.CustoAnterior, h.CustoNovo, h.VendaAnterior, h.VendaNova,
                h.VendaAnterior > 0 ? Math.Round((h.VendaNova - h.VendaAnterior) / h.VendaAnterior * 100, 1) : 0m,
            ]);

        // The count covers the whole period, not the capped list.
        r.TotalLinhas = q.Count();
        r.Resumo.Add(("Alterações", N(r.TotalLinhas)));
        // This counts each product once over the whole period, even if its price changed several
        // times.
        r.Resumo.Add(("Produtos afetados", N(q.Select(h => h.ProdutoId).Distinct().Count())));
        return r;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// A lista de compras: só o que está ABAIXO do mínimo, e quanto comprar de
    /// cada um. Leva até o dobro do mínimo (nunca menos de 1), porque "repor só o
    /// mínimo" faria o item cair de novo na semana seguinte.
    ///
    /// Quantidade sem casa decimal: este relatório é para levar ao fornecedor, e
    /// "1,2458 caixa" não é um pedido que alguém consegue obedecer.
    /// </summary>
    public static Relatorio ListaCompras() => Ler(ListaCompras);

    private static Relatorio ListaCompras(AppDbContext db)
    {
        // Mesma regra do painel "Abaixo do mínimo": a fonte única vive em ProdutoRegras.
        IQueryable<Produto> q = ProdutoRegras.ParaRepor(db, null);

        var itens = q.Include(p => p.Categoria)
            .OrderBy(p => p.Categoria!.Nome).ThenBy(p => p.Nome).Take(Limite).ToList();

        var r = new Relatorio
        {
            Titulo = "Lista de compras",
            Periodo = $"Gerada em {DateTime.Now:dd/MM/yyyy HH:mm}",
        };
        r.Colunas.AddRange(
        [
            new("Código", Formato.Texto, 0.9), new("Produto", Formato.Texto, 3.0),
            new("Categoria", Formato.Texto, 1.3), new("Un", Formato.Texto, 0.5),
            new("Saldo", Formato.Quantidade, 0.8), new("Mínimo", Formato.Quantidade, 0.8),
            new("Comprar", Formato.Quantidade, 0.9), new("Custo", Formato.Moeda, 0.8),
            new("Total estimado", Formato.Moeda, 1.0), new("✓", Formato.Texto, 0.4),
        ]);

        foreach (var p in itens)
        {
            // Example: minimum 5 and balance 3.4 give 10 − 3.4 = 6.6, rounded up to 7. When twice
            // the minimum minus the balance is zero or less, Max still orders 1.
            decimal comprar = Math.Max(1, Math.Ceiling(p.EstoqueMinimo * 2m - p.EstoqueAtual));
            r.Linhas.Add(
            [
                p.Codigo, p.Nome, p.Categoria?.Nome, p.Unidade,
                p.EstoqueAtual, p.EstoqueMinimo, comprar,
                p.PrecoCusto, comprar * p.PrecoCusto, "☐",
            ]);
        }

        // Valor do pedido do banco inteiro, como o resto do relatório.
        var geral = q.GroupBy(_ => 1).Select(g => new
        {
            Qtd = g.Count(),
            Custo = g.Sum(p => Math.Max(1, Math.Ceiling(p.EstoqueMinimo * 2 - p.EstoqueAtual)) * p.PrecoCusto),
        }).FirstOrDefault();

        r.TotalLinhas = geral?.Qtd ?? 0;
        r.Resumo.Add(("Itens para comprar", N(r.TotalLinhas)));
        r.Resumo.Add(("Custo estimado", M(geral?.Custo ?? 0)));
        return r;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Fiado: "fulano me deve X" é uma conta que o lojista precisa olhar TODO
    /// dia. Hoje o saldo só aparece no próprio cliente; aqui sai inteiro numa
    /// página, ordenado pelo maior devedor — que é o que se cobra primeiro.
    ///
    /// O saldo vem do banco calculado em UMA consulta (<see cref="ClienteServico.MaioresDevedores"/>):
    /// somar cliente a cliente devolveria 2N consultas com a base cheia.
    /// Entra quem está DEVENDO — saldo zerado ou negativo (troco devolvido a mais)
    /// fica de fora, porque "X" na coluna de quanto deve é leitura errada.
    /// </summary>
    private static Relatorio Fiado() => Ler(Fiado);

    private static Relatorio Fiado(AppDbContext db)
    {
        // The list is capped at Limite, while the count and the amount to receive come from a
        // separate query over all debtors.
        var devedores = ClienteServico.MaioresDevedores(db, Limite);
        var (total, aReceber) = ClienteServico.ResumoDevedores(db);

        var r = new Relatorio
        {
            Titulo = "Fiado — contas a receber",
            Periodo = $"Posição em {DateTime.Now:dd/MM/yyyy HH:mm}",
        };
        r.Colunas.AddRange(
        [
            new("Cliente", Formato.Texto, 3.0), new("Telefone", Formato.Texto, 1.3),
            new("Limite", Formato.Moeda, 1.0), new("Deve", Formato.Moeda, 1.1),
        ]);

        foreach (var d in devedores)
            r.Linhas.Add([d.Cliente.Nome + (d.Cliente.Ativo ? "" : " (inativo)"), d.Cliente.Telefone,
                          d.Cliente.LimiteFiado, d.Saldo]);

        r.TotalLinhas = total;
        r.Resumo.Add(("Clientes devendo", N(total)));
        r.Resumo.Add(("Total a receber", M(aReceber)));
        return r;
    }

    // ------------------------------------------------------------------

    private static Relatorio LogAuditoria(DateTime de, DateTime ate) => Ler(db => LogAuditoria(db, de, ate));

    private static Relatorio LogAuditoria(AppDbContext db, DateTime de, DateTime ate)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);

        var q = db.Logs.AsNoTracking().Where(l => l.CriadoEm >= ini && l.CriadoEm < fim);

        var linhas = q.OrderByDescending(l => l.Id).Take(Limite).ToList();
        // As with stock movements, the newest rows are kept at the cut and shown in chronological
        // order.
        linhas.Reverse();

        var r = new Relatorio
        {
            Titulo = "Log de auditoria",
            Periodo = TextoPeriodo(de, ate),
        };
        r.Colunas.AddRange(
        [
            new("Data/hora", Formato.DataHora, 1.2), new("Usuário", Formato.Texto, 1.1),
            new("Ação", Formato.Texto, 1.3), new("Detalhes", Formato.Texto, 4.0),
            new("Origem", Formato.Texto, 0.7), new("Computador", Formato.Texto, 1.0),
        ]);

        foreach (var l in linhas)
            r.Linhas.Add([l.CriadoEm, l.UsuarioNome ?? "—", l.Acao, l.Detalhes, l.Origem, l.Terminal]);

        // The count covers the whole period, not the capped list.
        r.TotalLinhas = q.Count();
        r.Resumo.Add(("Registros", N(r.TotalLinhas)));
        // This is an exact string match, so the count depends on the action text being this
        // literal character for character.
        r.Resumo.Add(("Logins recusados", N(q.Count(l => l.Acao == "Login recusado"))));
        return r;
    }
}
