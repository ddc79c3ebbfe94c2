/*
 * Builds a read-only financial snapshot that the assistant tool returns as JSON. It normalizes a
 * date window, defaulting toward today through 30 days ahead. It then runs several untracked
 * queries: open titles as they stand today, titles due in the window, the earliest payables and
 * receivables, non-reversed settlements, and cash or bank movements. Active accounts and the
 * credit-customer summary come from other services. Everything is projected into one anonymous
 * object and handed to Limitar.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Catálogo de ferramentas que o assistente pode executar (leitura em todas; ações de escrita só depois de
/// confirmadas pelo lojista). O campo <c>Executar</c> devolve o JSON que vai pro Claude como resultado da
/// ferramenta.
/// </summary>
public static partial class AssistenteFerramentas
{
    /// <summary>
    /// Reads the optional "de" and "ate" dates from the tool input and uses today from the context.
    /// </summary>
    private static string FinanceiroResumo(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        // NormalizarPeriodo receives the requested dates plus today and today + 30 days. It yields
        // the window bounds and a warning that is echoed in the output under periodo.
        var (de, ate, aviso) = NormalizarPeriodo(e.Data("de"), e.Data("ate"), ctx.Hoje, ctx.Hoje.AddDays(30));

        // Em aberto = ainda não quitados (saldo > 0).
        var abertos = db.Titulos.AsNoTracking().Where(t => t.Status == StatusTitulo.EmAberto
                                                    || t.Status == StatusTitulo.Parcial);

        // The query base abertos is not executed until each ToList, so every block below runs its
        // own database query. A title counts as overdue only when its due date is strictly before
        // today, so one due today is not overdue. Saldo is the outstanding amount: a title of 100
        // with 40 paid adds 60.
        var posicao = abertos.GroupBy(t => new { t.Tipo, Vencido = t.Vencimento < ctx.Hoje })
            .Select(g => new
            {
                g.Key.Tipo,
                g.Key.Vencido,
                Qtd = g.Count(),
                Saldo = g.Sum(t => t.Valor - t.ValorPago),
            }).ToList();

        // Both window bounds are inclusive.
        var contasPeriodo = abertos.Where(t => t.Vencimento >= de && t.Vencimento <= ate)
            .GroupBy(t => t.Tipo)
            .Select(g => new
            {
                g.Key,
                Qtd = g.Count(),
                Saldo = g.Sum(t => t.Valor - t.ValorPago),
            }).ToList();

        // There is no lower date bound, so titles overdue before "de" are listed too. Results are
        // ordered by earliest due date and capped at MaxLimite. The supplier name takes
        // precedence, and PessoaNome is used only when there is no Fornecedor.
        var listaPagar = abertos.Where(t => t.Tipo == TipoTitulo.Pagar && t.Vencimento <= ate)
            .OrderBy(t => t.Vencimento).Take(MaxLimite)
            .Select(t => new
            {
                t.Descricao, t.Documento, t.Vencimento,
                Saldo = t.Valor - t.ValorPago, t.Parcela, t.TotalParcelas,
                Pessoa = t.Fornecedor != null ? t.Fornecedor.Nome : t.PessoaNome,
                Conta = t.PlanoConta != null ? t.PlanoConta.Nome : null,
            }).ToList();

        // Receivables carry Origem in place of Documento and Pessoa.
        var listaReceber = abertos.Where(t => t.Tipo == TipoTitulo.Receber && t.Vencimento <= ate)
            .OrderBy(t => t.Vencimento).Take(MaxLimite)
            .Select(t => new
            {
                t.Descricao, t.Vencimento,
                Saldo = t.Valor - t.ValorPago, t.Parcela, t.TotalParcelas,
                t.Origem, Conta = t.PlanoConta != null ? t.PlanoConta.Nome : null,
            }).ToList();

        // Baixas do período por tipo: qtd, valor principal, juros, desconto.
        var baixas = db.BaixasTitulo.AsNoTracking()
            .Where(b => !b.Estornada && b.Data >= de && b.Data <= ate)
            .GroupBy(b => b.Titulo.Tipo)
            .Select(g => new
            {
                g.Key,
                Qtd = g.Count(),
                Valor = g.Sum(b => b.Valor),
                Juros = g.Sum(b => b.Juros),
                Desconto = g.Sum(b => b.Desconto),
            }).ToList();

        // Movimentos (caixa/banco) no período, por tipo — sem as transferências, que contariam em dobro.
        var movimentos = db.MovimentosFinanceiros.AsNoTracking()
            .Where(m => m.Data >= de && m.Data <= ate && m.Transferencia == null)
            .GroupBy(m => m.Tipo)
            .Select(g => new { g.Key, Total = g.Sum(m => m.Valor) })
            .ToList();
        // A movement type with no rows in the window has no group, so it falls back to 0.
        var creditos = movimentos.FirstOrDefault(m => m.Key == TipoMovimentoFinanceiro.Entrada)?.Total ?? 0m;
        var debitos = movimentos.FirstOrDefault(m => m.Key == TipoMovimentoFinanceiro.Saida)?.Total ?? 0m;

        // Takes at most 20 active accounts. FinanceiroServico is built here without being handed
        // db.
        var contas = new FinanceiroServico().ListarContas(incluirInativas: false).Take(20).ToList();
        var fiado = ClienteServico.ResumoDevedores(db);

        // Dates are formatted as dd/MM/yyyy. The installment label appears only when there is more
        // than one installment, for example "2/3". Otherwise it is null.
        var pagar = listaPagar.Select(x => new
        {
            pessoa = x.Pessoa,
            descricao = x.Descricao,
            vencimento = x.Vencimento.ToString("dd/MM/yyyy"),
            saldo = x.Saldo,
            parcela = x.TotalParcelas > 1 ? $"{x.Parcela}/{x.TotalParcelas}" : null,
            conta = x.Conta,
        }).ToList();

        var receber = listaReceber.Select(x => new
        {
            descricao = x.Descricao,
            vencimento = x.Vencimento.ToString("dd/MM/yyyy"),
            saldo = x.Saldo,
            parcela = x.TotalParcelas > 1 ? $"{x.Parcela}/{x.TotalParcelas}" : null,
            origem = x.Origem,
            conta = x.Conta,
        }).ToList();

        // The overview hoje uses yyyy-MM-dd, unlike the list dates. Any title type other than
        // Receber is labelled "A pagar" or "Pago". Limitar gets the larger of the two list counts,
        // for example 7 when pagar has 7 and receber has 3.
        return Limitar(_ => new
        {
            periodo = new { de, ate, aviso },
            hoje = ctx.Hoje.ToString("yyyy-MM-dd"),
            posicaoAtual = posicao.Select(x => new
            {
                tipo = x.Tipo == TipoTitulo.Receber ? "A receber" : "A pagar",
                vencido = x.Vencido,
                qtd = x.Qtd,
                saldo = x.Saldo,
            }).ToList(),
            contasNoPeriodo = contasPeriodo.Select(x => new
            {
                tipo = x.Key == TipoTitulo.Receber ? "A receber" : "A pagar",
                qtd = x.Qtd,
                saldo = x.Saldo,
            }).ToList(),
            principaisPagar = pagar,
            principaisReceber = receber,
            baixasNoPeriodo = baixas.Select(x => new
            {
                tipo = x.Key == TipoTitulo.Receber ? "Recebido" : "Pago",
                qtd = x.Qtd,
                valor = x.Valor,
                juros = x.Juros,
                desconto = x.Desconto,
            }).ToList(),
            movimentosNoPeriodo = new { creditos, debitos },
            contasCaixaBanco = contas?.Select(c => new { nome = c.Conta.Nome, tipo = c.TipoNome, saldo = c.Saldo }).ToList(),
            fiado = new { clientes_devendo = fiado.Qtd, valor = fiado.Valor },
        }, Math.Max(pagar.Count, receber.Count));
    }
}
