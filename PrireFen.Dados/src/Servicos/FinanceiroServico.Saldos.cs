using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class FinanceiroServico
{
    /// <summary>Lista as contas com o saldo atual, os créditos/débitos realizados até hoje e a quantidade de movimentos sem conciliar.</summary>
    public List<ContaSaldo> ListarContas(bool incluirInativas = false)
    {
        using var db = Banco.Criar();
        // Read once so every sum uses the same date.
        var hoje = Hoje;
        var contas = db.ContasFinanceiras
            .AsNoTracking()
            .Where(c => incluirInativas || c.Ativo)
            .OrderBy(c => c.Nome)
            .ToList();

        // Agrega todos os movimentos reais (pendentes ou não) com data a partir do saldo inicial da conta:
        // o saldo inicial cobre tudo ANTES dessa data, então contar de novo créditos/débitos anteriores
        // faria o saldo negativo virar o dobro na hora (debitava uma parcela que já estava dentro do inicial).
        var porConta = (from m in db.MovimentosFinanceiros.AsNoTracking()
                        join c in db.ContasFinanceiras.AsNoTracking() on m.ContaFinanceiraId equals c.Id
                        where m.Data >= c.DataSaldoInicial
                        select new { m.ContaFinanceiraId, m, c })
            .GroupBy(x => x.ContaFinanceiraId)
            .Select(g => new
            {
                Conta = g.Key,
                Creditos = g.Sum(x => x.m.Tipo == TipoMovimentoFinanceiro.Entrada && x.m.Data <= hoje ? x.m.Valor : 0m),
                Debitos = g.Sum(x => x.m.Tipo == TipoMovimentoFinanceiro.Saida && x.m.Data <= hoje ? x.m.Valor : 0m),
                Pendentes = g.Count(x => !x.m.Conciliado)
            })
            .ToDictionary(x => x.Conta);

        return contas.Select(c =>
        {
            // An account with no entries has no dictionary entry, so its totals become zero and
            // its balance is the opening balance.
            var s = porConta.GetValueOrDefault(c.Id);
            return new ContaSaldo(c, R2(c.SaldoInicial + (s?.Creditos ?? 0m) - (s?.Debitos ?? 0m)),
                R2(s?.Creditos ?? 0m), R2(s?.Debitos ?? 0m), s?.Pendentes ?? 0);
        }).ToList();
    }

    /// <summary>Saldo atual da conta: saldo inicial + entradas realizadas (data de hoje ou anterior) − saídas realizadas.</summary>
    public decimal Saldo(int contaId)
    {
        using var db = Banco.Criar();
        // SaldoAte excludes its upper bound, so passing tomorrow makes entries dated today count
        // (today 5 May gives a cutoff of 6 May), while later-dated entries stay out.
        return SaldoAte(db, contaId, Hoje.AddDays(1));
    }

    /// <summary>Saldo da conta na data indicada (todos os movimentos lançados até essa data, inclusive futuros).</summary>
    public decimal SaldoEm(int contaId, DateOnly data)
    {
        using var db = Banco.Criar();
        // Adding one day includes entries dated on the chosen date itself.
        return SaldoAte(db, contaId, data.AddDays(1));
    }

    private static decimal SaldoAte(AppDbContext db, int contaId, DateOnly antesDe)
    {
        // Movimentos podem ser lançados ANTES da data do saldo inicial (ex.: um recebimento da semana passada):
        // nesse caso o saldo inicial já incluía, então somar de novo faria o saldo dobrar. Movimentos antes da
        // data do saldo inicial nunca entram no saldo da conta.
        var conta = db.ContasFinanceiras.AsNoTracking().FirstOrDefault(c => c.Id == contaId)
                    ?? throw new RegraNegocioException("Conta financeira não encontrada.");
        // If the cutoff is on or before the opening date, no entry can pass both date filters, so
        // only the opening balance is returned, even for dates before it.
        if (antesDe <= conta.DataSaldoInicial)
            return R2(conta.SaldoInicial);
        var movimentos = db.MovimentosFinanceiros.AsNoTracking()
            .Where(m => m.ContaFinanceiraId == contaId && m.Data >= conta.DataSaldoInicial && m.Data < antesDe);
        // The cast to decimal? makes a sum over no rows come back as null instead of failing; ??
        // turns it into zero.
        var creditos = movimentos.Where(m => m.Tipo == TipoMovimentoFinanceiro.Entrada).Sum(m => (decimal?)m.Valor) ?? 0m;
        var debitos = movimentos.Where(m => m.Tipo == TipoMovimentoFinanceiro.Saida).Sum(m => (decimal?)m.Valor) ?? 0m;
        return R2(conta.SaldoInicial + creditos - debitos);
    }

    /// <summary>
    /// An entry on the opening date itself is accepted, matching the &gt;= filter used in the
    /// balance queries.
    /// </summary>
    internal static void ExigirAposSaldoInicial(ContaFinanceira conta, DateOnly data)
    {
        if (data < conta.DataSaldoInicial)
            throw new RegraNegocioException(
                $"A data {data:dd/MM/yyyy} é anterior à data do saldo inicial da conta \"{conta.Nome}\" ({conta.DataSaldoInicial:dd/MM/yyyy}): " +
                "esse valor já está dentro do saldo inicial e seria contado duas vezes. Se o saldo inicial não incluía esse valor, ajuste a data e o valor do saldo inicial em Contas.");
    }
}
