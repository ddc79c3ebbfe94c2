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
        // Without a "data" argument the context's current day is used.
        var data = e.Data("data") ?? ctx.Hoje;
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
            // Cancelled coupons are left out. The query stays deferred, so each Count and Sum
            // below is a separate database query per register.
            var vendas = db.Cupons.AsNoTracking().Where(u => u.CaixaId == c.Id && !u.Cancelado);
            // The nullable cast turns an empty sum into null, then 0, instead of throwing. A
            // coupon matching several methods adds its whole Total to each.
            decimal Soma(string meio) => vendas.Where(u => u.MeiosPagamento.Contains(meio)).Sum(u => (decimal?)u.Total) ?? 0m;
            // diferenca is counted minus expected, e.g. 510 − 500 = 10, and stays null until a
            // count exists. parcelado is ParcelasTotal of all coupons minus that of coupons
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
                    dinheiro = Soma("dinheiro"), pix = Soma("pix"), debito = Soma("debito"), credito = Soma("credito"),
                    parcelado = Math.Round((vendas.Sum(u => (decimal?)u.ParcelasTotal) ?? 0m) - (vendas.Where(u => u.MeiosPagamento.Contains("dinheiro")).Sum(u => (decimal?)u.ParcelasTotal) ?? 0m), 2),
                },
                documento = "Detalhamento completo dos cupons e fluxo do caixa (PDF) — o(s) botão(ões) de baixar PDF ficam abaixo da sua resposta, não e necessario descrever o conteudo do PDF nem todos os itens do caixa como texto so se pedirem"
            };
        }).ToList();
        return Limitar(i => new { resumo[i].caixaId, resumo[i].terminal, resumo[i].aberto, resumo[i].fechado, resumo[i].operador, resumo[i].fechou,
            resumo[i].qtdVendas, resumo[i].valorAbertura, resumo[i].valorContado, resumo[i].valorEsperado, resumo[i].diferenca, resumo[i].resumo, resumo[i].documento }, resumo.Count);
    }
}
