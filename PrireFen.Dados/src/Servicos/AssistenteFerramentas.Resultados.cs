/*
 * Turns query results for an assistant's tools into anonymous answer objects, with money rounded
 * by R2, dates passed through Iso and ratios through Pct. The profitability and cash-session
 * builders return a Func<int, object> that takes a limit and cuts the long list with Cortar, which
 * reports a cut through a ref flag. ResultadoCaixas runs all its database queries before it
 * returns that function, so the function only reshapes data already in memory. The other helpers
 * shape open payable and receivable titles and their due-date status.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static partial class AssistenteFerramentas
{
    /// <summary>
    /// Caixa aberto na data consultada, já projetado do banco
    /// </summary>
    sealed record CaixaDoDia(int Id, string Terminal, DateTime CriadoEm, DateTime? FechadoEm, decimal ValorAbertura,
        decimal? ValorEsperado, decimal? ValorContado, string Operador, string Fechou);

    /// <summary>
    /// Quantidade e saldo de títulos em aberto, por tipo e por vencido/a vencer
    /// </summary>
    sealed record TotalTitulos(TipoTitulo Tipo, bool Vencido, int Qtd, decimal Saldo);

    /// <summary>
    /// Título a pagar em aberto, como sai da consulta
    /// </summary>
    sealed record TituloPagar(string Descricao, string Documento, DateOnly Vencimento, decimal Saldo,
        int Parcela, int TotalParcelas, string Pessoa, string Conta);

    /// <summary>
    /// Título a receber em aberto, como sai da consulta
    /// </summary>
    sealed record TituloReceber(string Descricao, DateOnly Vencimento, decimal Saldo,
        int Parcela, int TotalParcelas, string Origem, string Conta);

    /// <summary>
    /// Monta o resultado de lucratividade do período. O número recebido é
    /// quantos produtos cabem na resposta; o que passar disso é cortado.
    /// </summary>
    static Func<int, object> ResultadoLucratividade<TProduto>(Dictionary<int, string> nomes, DateOnly de, DateOnly ate,
        string? aviso, int qtdVendas, decimal receitaItens, decimal descontos, decimal receitaLiquida, decimal cmv,
        decimal lucro, int historico, int linhas, List<int> semCusto, string ordem, List<TProduto> produtos)
        => n =>
        {
            // Cortar gets this flag by ref and can set it. Anonymous-object members are evaluated
            // in written order, so lista_truncada must stay after produtos to see the result. The
            // field comes out as true or null, never false.
            var truncada = false;
            // Any ordem other than the two margin values is reported as "maior_lucro".
            // exemplos_sem_custo holds at most 10 names, and an id missing from nomes is shown as
            // "Produto {id}".
            return new
            {
                periodo = new { de = Iso(de), ate = Iso(ate) },
                aviso,
                vendas = qtdVendas,
                receita_itens = R2(receitaItens),
                descontos_nas_vendas = R2(descontos),
                receita_liquida = R2(receitaLiquida),
                cmv = R2(cmv),
                lucro_bruto = R2(lucro),
                margem_bruta_pct = Pct(lucro, receitaLiquida),
                markup_sobre_custo_pct = Pct(lucro, cmv),
                metodo = "Custo de cada item = custo gravado no momento da venda; vendas antigas sem esse dado usam o custo atual do cadastro. Margem bruta = (receita líquida − CMV) ÷ receita líquida. Margem por produto não desconta o desconto da venda.",
                itens_com_custo_historico_pct = Pct(historico, linhas),
                produtos_sem_custo_cadastrado = semCusto.Count,
                exemplos_sem_custo = semCusto.Count == 0
                    ? null
                    : semCusto.Take(10).Select(id => nomes.GetValueOrDefault(id, $"Produto {id}")),
                ordem = ordem is "maior_margem" or "menor_margem" ? ordem : "maior_lucro",
                produtos = Cortar(produtos, n, ref truncada),
                lista_truncada = truncada ? true : (bool?)null,
                observacao = qtdVendas == 0 ? "Nenhuma venda concluída no período." : null
            };
        };

    /// <summary>
    /// Resumo de cada caixa do dia: quem fechou, o que vendeu, o que entrou
    /// e saiu em dinheiro físico e quanto deveria haver na gaveta. Caixa
    /// fechado usa o esperado gravado na conferência; aberto, o calculado.
    /// </summary>
    static Func<int, object> ResultadoCaixas(AppDbContext db, DateOnly data, List<CaixaDoDia> caixas)
    {
        // ToList runs the queries for every session right away, while db is in hand. Each session
        // costs several round trips: per-form totals, counts, grouped entries, and two sums.
        var resumo = caixas.Select(c =>
        {
            // doCaixa stays a query, so each Count and Sum below it sends its own SQL.
            var doCaixa = db.Vendas.AsNoTracking().Where(v => v.CaixaId == c.Id);
            var concluidas = doCaixa.Where(v => v.Status == StatusVenda.Concluida);
            // Only concluded sales reach PorForma, so total_vendido leaves out cancelled ones.
            var porForma = PorForma(db, concluidas);
            var totalVendido = porForma.Sum(f => f.Total);
            var vendas = concluidas.Count();
            var canceladas = doCaixa.Count(v => v.Status == StatusVenda.Cancelada);

            // Entries are grouped by type in the database. A type with no entries is not in the
            // list, and the ?? 0 below covers it.
            var lancs = db.LancamentosCaixa.AsNoTracking().Where(l => l.CaixaId == c.Id).GroupBy(l => l.Tipo)
                .Select(g => new { g.Key, Total = g.Sum(l => l.Valor) }).ToList();
            var reforco = lancs.FirstOrDefault(l => l.Key == TipoLancamentoCaixa.Suprimento)?.Total ?? 0;
            var retirada = lancs.FirstOrDefault(l => l.Key == TipoLancamentoCaixa.Sangria)?.Total ?? 0;

            // fiado recebido e devolução só mexem na gaveta quando em dinheiro
            var entrouRec = db.Recebimentos.AsNoTracking().Where(r => r.CaixaId == c.Id && r.Forma == FormaPagamento.Dinheiro).Sum(r => (decimal?)r.Valor) ?? 0;
            // The cast to decimal? lets Sum yield null when there are no rows, and ?? turns that
            // into 0.
            var saiuDev = db.Devolucoes.AsNoTracking().Where(d => d.CaixaId == c.Id && d.Reembolso == ReembolsoDevolucao.Dinheiro).Sum(d => (decimal?)d.Valor) ?? 0;

            var dinheiro = porForma.FirstOrDefault(f => f.Forma == FormaPagamento.Dinheiro)?.Total ?? 0;
            var aberto = c.FechadoEm is null;
            // A closed session with a stored expected value uses that value. Open sessions, and
            // closed ones without it, compute opening + cash sales + supplies − withdrawals + cash
            // received − cash refunds. Example: 100 + 350 + 50 − 80 + 40 − 20 = 440.
            var calculado = !aberto && c.ValorEsperado is not null
                ? c.ValorEsperado.Value
                : c.ValorAbertura + dinheiro + reforco - retirada + entrouRec - saiuDev;

            // Stored times are taken as UTC and shown in the server's local time as dd/MM/yyyy
            // HH:mm. Invariant culture keeps the separators fixed.
            var criado = DateTime.SpecifyKind(c.CriadoEm, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            var fechado = c.FechadoEm is not null ? DateTime.SpecifyKind(c.FechadoEm.Value, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : null;

            // diferenca exists only for closed sessions with a counted amount, as counted −
            // expected. Example: counted 430 against expected 440 gives −10.
            // dinheiro_esperado_e_estimativa marks open sessions, whose expected value is still
            // computed.
            return new
            {
                terminal = c.Terminal,
                operador = c.Operador,
                aberto_em = criado,
                fechado_em = fechado,
                fechado_por = c.Fechou,
                situacao = aberto ? "aberto" : "fechado",
                troco_inicial = R2(c.ValorAbertura),
                vendas,
                vendas_canceladas = canceladas,
                total_vendido = R2(totalVendido),
                por_forma_pagamento = porForma.Select(f => new { forma = f.Forma.Nome(), total = R2(f.Total) }),
                suprimentos = R2(reforco),
                sangrias = R2(retirada),
                fiado_recebido_em_dinheiro = R2(entrouRec),
                devolucoes_em_dinheiro = saiuDev > 0 ? R2(saiuDev) : (decimal?)null,
                dinheiro_esperado = R2(calculado),
                dinheiro_esperado_e_estimativa = aberto ? true : (bool?)null,
                dinheiro_contado = c.ValorContado is { } contado ? R2(contado) : (decimal?)null,
                diferenca = !aberto && c.ValorContado is { } conferido ? R2(conferido - calculado) : (decimal?)null
            };
        }).ToList();

        return n =>
        {
            // The flag starts true when 20 or more sessions came in, so a cut is reported even if
            // Cortar keeps them all. Both totals sum every session, including any that Cortar
            // leaves out.
            var truncada = caixas.Count >= 20;
            return new
            {
                data = Iso(data),
                caixas = resumo.Count,
                total_vendido = R2(resumo.Sum(r => r.total_vendido)),
                diferenca_total_fechados = R2(resumo.Sum(r => r.diferenca ?? 0)),
                sessoes = Cortar(resumo, n, ref truncada),
                lista_truncada = truncada ? true : (bool?)null,
                observacao = resumo.Count == 0 ? "Nenhum caixa aberto ou fechado nessa data." : null
            };
        };
    }

    /// <summary>
    /// Totais em aberto de um tipo de título, com a parte já vencida
    /// </summary>
    static object TotaisDoTipo(List<TotalTitulos> totais, TipoTitulo tipo)
    {
        // Each group splits into an overdue row and a not-yet-due row. Summing all rows of the
        // type gives the full open balance, and the Vencido rows alone give the overdue part.
        var doTipo = totais.Where(x => x.Tipo == tipo).ToList();
        var vencidos = doTipo.Where(x => x.Vencido).ToList();
        return new
        {
            em_aberto = R2(doTipo.Sum(x => x.Saldo)),
            titulos = doTipo.Sum(x => x.Qtd),
            vencido = R2(vencidos.Sum(x => x.Saldo)),
            titulos_vencidos = vencidos.Sum(x => x.Qtd)
        };
    }

    /// <summary>
    /// Situação do vencimento em relação a hoje, por extenso
    /// </summary>
    static string Situacao(DateOnly vencimento, DateOnly hoje)
    {
        // Day counts come from the DayNumber difference. A title due 3 days before hoje reads
        // "vencido há 3 dia(s)".
        if (vencimento < hoje)
        {
            return $"vencido há {hoje.DayNumber - vencimento.DayNumber} dia(s)";
        }

        if (vencimento == hoje)
        {
            return "vence hoje";
        }

        // Here the due date is after hoje. One day ahead gives "vence em 1 dia(s)".
        return $"vence em {vencimento.DayNumber - hoje.DayNumber} dia(s)";
    }

    /// <summary>
    /// Pessoa is shown as fornecedor and Conta as categoria. parcela appears only for
    /// multi-installment titles, e.g. "2/3"; a single payment gets null.
    /// </summary>
    static object TituloAPagar(TituloPagar t, DateOnly hoje)
        => new
        {
            descricao = t.Descricao,
            documento = t.Documento,
            fornecedor = t.Pessoa,
            categoria = t.Conta,
            vencimento = Iso(t.Vencimento),
            situacao = Situacao(t.Vencimento, hoje),
            saldo = R2(t.Saldo),
            parcela = t.TotalParcelas > 1 ? $"{t.Parcela}/{t.TotalParcelas}" : null
        };

    /// <summary>
    /// Same shape as a payable title, but without documento and with origem in place of fornecedor.
    /// </summary>
    static object TituloAReceber(TituloReceber t, DateOnly hoje)
        => new
        {
            descricao = t.Descricao,
            origem = t.Origem,
            categoria = t.Conta,
            vencimento = Iso(t.Vencimento),
            situacao = Situacao(t.Vencimento, hoje),
            saldo = R2(t.Saldo),
            parcela = t.TotalParcelas > 1 ? $"{t.Parcela}/{t.TotalParcelas}" : null
        };
}
