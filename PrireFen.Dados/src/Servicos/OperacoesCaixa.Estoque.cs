using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>O que cada depósito precisa ver do cadastro: nome, padrão e se vende.</summary>
internal sealed record DepositoMotor(int Id, string Nome, bool Padrao, bool Vendavel);

internal static partial class EstoqueDepositos
{
    /// <summary>Id do depósito padrão; o cadastro pode ter trocado o nome.</summary>
    internal static int PadraoId(AppDbContext db)
    {
        // Reuses a default already tracked with a stored key (Id > 0), skipping the query.
        var daSessao = db.Depositos.Local.FirstOrDefault(d => d.Padrao && d.Id > 0);
        if (daSessao != null) return daSessao.Id;
        var id = db.Depositos.AsNoTracking().Where(d => d.Padrao).Select(d => (int?)d.Id).FirstOrDefault();
        return id ?? CriarPadrao(db).Id;
    }

    /// <summary>Banco sem depósito padrão: cria o padrão na hora.</summary>
    private static Deposito CriarPadrao(AppDbContext db)
    {
        var dep = new Deposito { Nome = "Loja", Padrao = true };
        db.Depositos.Add(dep);
        // Saves at once to get the Id; this also writes any other pending changes in the context.
        db.SaveChanges();
        return dep;
    }

    /// <summary>Depósitos cadastrados num instantâneo AsNoTracking, para decidir sobre saldos e itens.</summary>
    internal static Dictionary<int, DepositoMotor> Carregar(AppDbContext db)
    {
        var lista = db.Depositos.AsNoTracking()
            .Select(d => new DepositoMotor(d.Id, d.Nome, d.Padrao, d.Vendavel)).ToList();
        // Banco sem nenhum padrão: cria o Loja antes de seguir.
        if (!lista.Any(d => d.Padrao))
        {
            var dep = CriarPadrao(db);
            lista.Add(new DepositoMotor(dep.Id, dep.Nome, true, true));
        }
        return lista.ToDictionary(d => d.Id);
    }

    /// <summary>
    /// Os saldos por depósito de cada produto pedido, rastreados para quem vai mexer neles, com os recém-incluídos
    /// ainda não gravados. Todo produto pedido tem a sua lista, vazia se não houver saldo.
    /// </summary>
    internal static Dictionary<int, List<SaldoDeposito>> Saldos(AppDbContext db, IEnumerable<int> produtoIds)
    {
        var ids = produtoIds.Distinct().ToList();
        var lidos = db.SaldosDeposito.Where(s => ids.Contains(s.ProdutoId)).OrderBy(s => s.DepositoId).ToList();
        var novos = db.SaldosDeposito.Local
            .Where(s => ids.Contains(s.ProdutoId) && db.Entry(s).State == EntityState.Added && !lidos.Contains(s));
        var todos = lidos.Concat(novos).ToList();
        return ids.ToDictionary(id => id, id => todos.Where(s => s.ProdutoId == id).ToList());
    }

    /// <summary>Os saldos por depósito de um produto.</summary>
    internal static Dictionary<int, List<SaldoDeposito>> Saldos(AppDbContext db, int produtoId) => Saldos(db, new[] { produtoId });

    /// <summary>Quanto dos saldos está num depósito que não vende: só isso o cliente não pode tocar.</summary>
    internal static decimal Indisponivel(IEnumerable<SaldoDeposito> linhas, IReadOnlyDictionary<int, DepositoMotor> depositos) =>
        Math.Max(0m, linhas.Where(l => depositos.TryGetValue(l.DepositoId, out var d) && !d.Vendavel && !d.Padrao)
            .Sum(l => l.Quantidade));

    /// <summary>Recalcula o saldo do padrão a partir do estoque do produto e dos demais depósitos.</summary>
    internal static string? Sincronizar(AppDbContext db, Produto p) =>
        Rebalancear(db, p, Saldos(db, p.Id)[p.Id], Carregar(db));

    /// <summary>Com as linhas em memória (remessas que já carregaram os saldos) e os depósitos já lidos.</summary>
    internal static string? Rebalancear(AppDbContext db, Produto p, List<SaldoDeposito> linhas,
        IReadOnlyDictionary<int, DepositoMotor> depositos)
    {
        // Carregar guarantees a default exists, so First does not throw here.
        var padraoId = depositos.Values.First(d => d.Padrao).Id;
        var saldoPadrao = linhas.FirstOrDefault(s => s.DepositoId == padraoId);
        var reservados = linhas.Where(s => s.DepositoId != padraoId).OrderBy(s => s.DepositoId).ToList();
        // Example: EstoqueAtual 10, other warehouses hold 4 and 9: sobra is -3, which must come
        // from sellable warehouses.
        var sobra = p.EstoqueAtual - reservados.Sum(s => s.Quantidade);
        string? nota = null;
        if (sobra < 0)
        {
            var a = -sobra;
            var baixados = new List<string>();
            foreach (var s in reservados)
            {
                if (a <= 0) break;
                // Only sellable warehouses with positive stock give, lowest Id first, because of
                // the ordering above.
                if (s.Quantidade <= 0 || !depositos.TryGetValue(s.DepositoId, out var d) || !d.Vendavel) continue;
                var b = Math.Min(s.Quantidade, a);
                s.Quantidade -= b;
                s.AtualizadoEm = DateTime.UtcNow;
                a -= b;
                baixados.Add($"{b.ToString("0.###", PtBr)} de {d.Nome}");
            }
            // Whatever the sellable warehouses could not cover stays as a negative default
            // balance.
            sobra = -a;
            if (baixados.Count > 0)
                nota = "saldo do depósito padrão insuficiente: baixado " + string.Join(", ", baixados);
        }
        if (saldoPadrao is null)
        {
            // A missing row stays missing only when the result is zero and the product has no rows
            // at all.
            if (sobra != 0 || linhas.Count > 0)
            {
                var novo = new SaldoDeposito { DepositoId = padraoId, ProdutoId = p.Id, Quantidade = sobra };
                db.SaldosDeposito.Add(novo);
                // Keeps the caller's list in step, so a later pass finds this row instead of
                // adding another.
                linhas.Add(novo);
            }
        }
        else if (saldoPadrao.Quantidade != sobra)
        {
            saldoPadrao.Quantidade = sobra;
            saldoPadrao.AtualizadoEm = DateTime.UtcNow;
        }
        var indisponivel = Indisponivel(linhas, depositos);
        if (p.EstoqueIndisponivel != indisponivel) p.EstoqueIndisponivel = indisponivel;
        return nota;
    }

    /// <summary>Anota no movimento o balanço que ele forçou (saldo do padrão insuficiente).</summary>
    internal static void Anotar(MovimentoEstoque mov, string? nota)
    {
        if (nota == null) return;
        var junto = string.IsNullOrWhiteSpace(mov.Observacao) ? nota : mov.Observacao + " · " + nota;
        // Cut to 500 characters, which can drop the end of the note.
        mov.Observacao = junto.Length > 500 ? junto[..500] : junto;
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
