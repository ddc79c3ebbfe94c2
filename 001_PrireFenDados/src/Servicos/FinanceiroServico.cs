using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Contexts;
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
}
