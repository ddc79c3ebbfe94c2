/*
 * Builds read-only queries over payable and receivable titles, turns them into flat row objects,
 * and totals open balances by due-date band. ListarTitulos adds each filter clause to one query,
 * orders it, caps its size and passes it to Projetar, which ObterTitulo also uses to fetch a
 * single row. Resumo groups open titles in the database and sums payments made within a date
 * range. Each public method opens its own context through Banco.Criar and disposes of it on
 * return.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// TituloLinha: a declaração completa está em FinanceiroRelatorios.cs.

/// <summary>Filtro da tela de Contas a Pagar/Receber.</summary>
public class FiltroTitulos
{
    public TipoTitulo Tipo { get; set; }
    /// <summary>
    /// The default EmAberto matches both the open and the partial status, as the switch below
    /// shows.
    /// </summary>
    public SituacaoFiltroTitulo Situacao { get; set; } = SituacaoFiltroTitulo.EmAberto;
    public DateOnly? VencimentoDe { get; set; }
    public DateOnly? VencimentoAte { get; set; }
    /// <summary>Quando marcado, mostra apenas títulos em aberto/parciais já vencidos.</summary>
    public bool SomenteVencidos { get; set; }
    public int? FornecedorId { get; set; }
    public int? ClienteId { get; set; }
    public string? Busca { get; set; }
    /// <summary>Tamanho de página. 20000 = "todos".</summary>
    public int Limite { get; set; } = 5000;
}

/// <summary>Frente financeira: contas a pagar/receber (títulos a vencer).</summary>
public partial class FinanceiroServico
{
    public List<TituloLinha> ListarTitulos(FiltroTitulos f)
    {
        using var ctx = Banco.Criar();
        // Hoje is read once, so every date comparison in this call uses the same day.
        var hoje = Hoje;
        var q = ctx.Titulos.AsNoTracking().Where(t => t.Tipo == f.Tipo);
        // Any value not listed here leaves the status unfiltered.
        q = f.Situacao switch
        {
            SituacaoFiltroTitulo.EmAberto => q.Where(t => t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial),
            SituacaoFiltroTitulo.Aberto => q.Where(t => t.Status == StatusTitulo.EmAberto),
            SituacaoFiltroTitulo.Parcial => q.Where(t => t.Status == StatusTitulo.Parcial),
            SituacaoFiltroTitulo.Pago => q.Where(t => t.Status == StatusTitulo.Quitado),
            SituacaoFiltroTitulo.Cancelado => q.Where(t => t.Status == StatusTitulo.Cancelado),
            _ => q
        };
        // This narrows the status filter and does not replace it, so Situacao Pago combined with
        // SomenteVencidos returns no rows.
        if (f.SomenteVencidos)
            q = q.Where(t => (t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial) && t.Vencimento < hoje);
        // Both bounds are inclusive, and each value is copied into a local before it is captured.
        if (f.VencimentoDe.HasValue) { var de = f.VencimentoDe.Value; q = q.Where(t => t.Vencimento >= de); }
        if (f.VencimentoAte.HasValue) { var ate = f.VencimentoAte.Value; q = q.Where(t => t.Vencimento <= ate); }
        if (f.FornecedorId.HasValue) { var fid = f.FornecedorId.Value; q = q.Where(t => t.FornecedorId == fid); }
        if (f.ClienteId.HasValue) { var cid = f.ClienteId.Value; q = q.Where(t => t.ClienteId == cid); }
        if (!string.IsNullOrWhiteSpace(f.Busca))
        {
            // The backslash is escaped first so the escapes added afterwards are not doubled, and
            // user text then matches literally: "10%_a" becomes "%10\%\_a%".
            var like = "%" + f.Busca.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            // Null Documento and PessoaNome are compared as empty text, and the navigation checks
            // skip titles with no supplier or client.
            q = q.Where(t => EF.Functions.ILike(t.Descricao, like) || EF.Functions.ILike(t.Documento ?? "", like)
                              || EF.Functions.ILike(t.PessoaNome ?? "", like)
                              || (t.Fornecedor != null && EF.Functions.ILike(t.Fornecedor.Nome, like))
                              || (t.Cliente != null && EF.Functions.ILike(t.Cliente.Nome, like)));
        }
        // Paid and cancelled lists show the latest due date first, and the others show the oldest
        // first.
        var desc = f.Situacao == SituacaoFiltroTitulo.Pago || f.Situacao == SituacaoFiltroTitulo.Cancelado;
        // Id breaks ties, so Take cuts at a stable point.
        q = desc ? q.OrderByDescending(t => t.Vencimento).ThenByDescending(t => t.Id) : q.OrderBy(t => t.Vencimento).ThenBy(t => t.Id);
        // The limit is clamped: zero or a negative value becomes 1, and 25000 becomes 20000. Take
        // runs before the projection, so the cap is applied in SQL.
        return Projetar(q.Take(Math.Clamp(f.Limite, 1, 20000))).ToList();
    }

    public TituloLinha? ObterTitulo(int id)
    {
        using var ctx = Banco.Criar();
        // Returns null when no title has this id.
        return Projetar(ctx.Titulos.AsNoTracking().Where(t => t.Id == id)).FirstOrDefault();
    }

    /// <summary>
    /// Pessoa uses the supplier name first, then the client name, then PessoaNome, and otherwise
    /// "".
    /// </summary>
    private static IQueryable<TituloLinha> Projetar(IQueryable<Titulo> q) => q.Select(t => new TituloLinha
    {
        Id = t.Id,
        Tipo = t.Tipo,
        Status = t.Status,
        Descricao = t.Descricao,
        Documento = t.Documento,
        FornecedorId = t.FornecedorId,
        ClienteId = t.ClienteId,
        PessoaNome = t.PessoaNome,
        Pessoa = t.Fornecedor != null ? t.Fornecedor.Nome : (t.Cliente != null ? t.Cliente.Nome : (t.PessoaNome ?? "")),
        PlanoContaId = t.PlanoContaId,
        Plano = t.PlanoConta != null ? t.PlanoConta.Codigo + " " + t.PlanoConta.Nome : "",
        CentroCustoId = t.CentroCustoId,
        CentroCusto = t.CentroCusto != null ? t.CentroCusto.Nome : "",
        Emissao = t.Emissao,
        Vencimento = t.Vencimento,
        Valor = t.Valor,
        ValorPago = t.ValorPago,
        JurosPagos = t.JurosPagos,
        DescontosConcedidos = t.DescontosConcedidos,
        Parcela = t.Parcela,
        TotalParcelas = t.TotalParcelas,
        Grupo = t.Grupo,
        Origem = t.Origem,
        Observacao = t.Observacao,
        CanceladoEm = t.CanceladoEm,
        MotivoCancelamento = t.MotivoCancelamento,
        CriadoEm = t.CriadoEm
    });

    /// <summary>Resumo das faixas de vencimento, para os cartões do topo.</summary>
    public ResumoTitulos Resumo(TipoTitulo tipo, DateOnly? de, DateOnly? ate)
    {
        using var ctx = Banco.Criar();
        var hoje = Hoje;
        var abertos = ctx.Titulos.AsNoTracking().Where(t => t.Tipo == tipo && (t.Status == StatusTitulo.EmAberto || t.Status == StatusTitulo.Parcial));
        // The band keys are 0 for overdue, 1 for due today and 2 for later. Saldo is Valor minus
        // ValorPago, so 100 with 40 paid gives 60.
        var porFaixa = abertos.GroupBy(t => t.Vencimento < hoje ? 0 : (t.Vencimento == hoje ? 1 : 2)).Select(g => new { Faixa = g.Key, Saldo = g.Sum(t => t.Valor - t.ValorPago), Qtd = g.Count() })
                   .ToList();
        // Without bounds, the period runs from the first to the last day of today's month.
        var ini = de ?? new DateOnly(hoje.Year, hoje.Month, 1);
        var fim = ate ?? ini.AddMonths(1).AddDays(-1);
        // Reversed bounds are swapped rather than producing an empty range.
        if (fim < ini) (ini, fim) = (fim, ini);
        // The nullable cast makes a sum over no rows yield null, which becomes 0. Reversed
        // payments are excluded.
        var pagoNoPeriodo = ctx.BaixasTitulo.AsNoTracking().Where(b => !b.Estornada && b.Titulo.Tipo == tipo && b.Data >= ini && b.Data <= fim).Sum(b => (decimal?)b.Valor) ?? 0;
        var vencidos = porFaixa.Where(a => a.Faixa == 0).ToList();
        var hj = porFaixa.Where(a => a.Faixa == 1).ToList();
        // Band 1 counts here as well as in hj.
        var aVencer = porFaixa.Where(a => a.Faixa >= 1).ToList();
        // "este mês" is used only when both bounds are absent.
        var rotulo = (!de.HasValue && !ate.HasValue) ? "este mês" : $"{ini:dd/MM/yy} a {fim:dd/MM/yy}";
        return new ResumoTitulos(R2(aVencer.Sum(a => a.Saldo)), aVencer.Sum(a => a.Qtd), R2(vencidos.Sum(a => a.Saldo)), vencidos.Sum(a => a.Qtd),
                                 R2(hj.Sum(a => a.Saldo)), R2(pagoNoPeriodo), rotulo);
    }
}
