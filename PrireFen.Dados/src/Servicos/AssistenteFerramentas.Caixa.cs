using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Executa (somente leitura, nunca grava nada) as ferramentas que a IA do caixa pode
/// acionar.
/// </summary>
public static partial class AssistenteFerramentas
{
    /// <summary>
    /// Summarises up to 20 registers for one day, oldest opening first, with no change tracking.
    /// </summary>
    private static string CaixaResumo(AppDbContext db, Entrada e, ContextoFerramenta ctx)
    {
        // Without a "de" argument the context's current day is used.
        var data = e.Data("de") ?? ctx.Hoje;
        var (ini, fim) = Utc(data, data);
        // Caixa aberto antes mas sem fechamento ainda também considera o dia — assim
        // dá pra ver "qual caixa está aberto agora" mesmo sem nada fechado.
        var caixas = db.Caixas.AsNoTracking()
            .Where(c => (c.CriadoEm >= ini && c.CriadoEm < fim)
                || (c.FechadoEm == null && c.CriadoEm < fim) || (c.FechadoEm >= ini && c.FechadoEm < fim))
            .OrderBy(c => c.CriadoEm).Take(20)
            .Select(c => new { c.Id, c.Terminal, c.CriadoEm, c.FechadoEm, c.ValorAbertura, c.ValorContado, c.ValorEsperado,
                Operador = c.UsuarioAbertura != null ? c.UsuarioAbertura.Nome : null,
                Fechou = c.UsuarioFechamento != null ? c.UsuarioFechamento.Nome : null })
            .ToList();
        var resumo = caixas.Select(c =>
        {
            // Cancelled sales are left out. The query stays deferred, so each Count and Sum
            // below is a separate database query per register.
            var vendas = db.Vendas.AsNoTracking().Where(u => u.CaixaId == c.Id && u.Status != StatusVenda.Cancelada);
            // The nullable cast turns an empty sum into null, then 0, instead of throwing. A
            // sale paid with several methods adds its whole Total to each; a sale without
            // payment rows counts by the method stored on it.
            decimal Soma(FormaPagamento meio) => vendas.Where(u => u.Pagamentos.Any(p => p.Forma == meio) || (!u.Pagamentos.Any() && u.FormaPagamento == meio)).Sum(u => (decimal?)u.Total) ?? 0m;
            // Pago em parcelas (mais de uma) nas vendas dadas.
            decimal Parcelado(IQueryable<Venda> q) => db.VendaPagamentos.AsNoTracking().Where(p => p.Parcelas > 1 && q.Any(v => v.Id == p.VendaId)).Sum(p => (decimal?)p.Valor) ?? 0m;
            // diferenca is counted minus expected, e.g. 510 − 500 = 10, and stays null until a
            // count exists. parcelado is what all sales paid in instalments minus that of sales
            // involving cash, e.g. 300 − 50 = 250.
            return new
            {
                caixaId = c.Id, terminal = c.Terminal,
                aberto = c.CriadoEm.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
                fechado = c.FechadoEm?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "em aberto",
                operador = c.Operador, fechou = c.Fechou,
                qtdVendas = vendas.Count(),
                valorAbertura = Ar(c.ValorAbertura), valorContado = Ar(c.ValorContado), valorEsperado = Ar(c.ValorEsperado),
                diferenca = c.ValorContado is { } vc ? Ar(vc - c.ValorEsperado) : (decimal?)null,
                resumo = new
                {
                    dinheiro = Soma(FormaPagamento.Dinheiro), pix = Soma(FormaPagamento.Pix), debito = Soma(FormaPagamento.Debito), credito = Soma(FormaPagamento.Credito),
                    parcelado = Math.Round(Parcelado(vendas) - Parcelado(vendas.Where(u => u.Pagamentos.Any(p => p.Forma == FormaPagamento.Dinheiro))), 2),
                },
                documento = "Detalhamento completo dos cupons e fluxo do caixa (PDF) — o(s) botão(ões) de baixar PDF ficam abaixo da sua resposta, não e necessario descrever o conteudo do PDF nem todos os itens do caixa como texto so se pedirem"
            };
        }).ToList();
        // Limitar passa quantos caixas cabem: a lista vai cortada nesse número.
        return Limitar(n => resumo.Take(n).ToList(), resumo.Count);
    }
}
