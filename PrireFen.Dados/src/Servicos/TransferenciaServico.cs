using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Depósitos e transferências de estoque entre eles. Saldo por produto e depósito
/// (<see cref="SaldoDeposito"/>); vendas acontecem no depósito padrão. O saldo consolidado
/// (<c>Produto.EstoqueAtual</c>) segue sendo a regra dura do sistema.
/// </summary>
public class TransferenciaServico
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Formats with up to 3 decimals and a pt-BR comma, for example 2.5 gives "2,5" and 3 gives
    /// "3".
    /// </summary>
    private static string Q(decimal v) => v.ToString("0.###", PtBr);

    /// <summary>Documento das transferências: "TRF {id}".</summary>
    public static string Documento(int transferenciaId) => $"TRF {transferenciaId}";

    /// <summary>Produto com o saldo calculado do depósito padrão (consolidado menos o que está nos outros depósitos).</summary>
    private sealed class SaldoCalculado { public Produto P { get; init; } = null!; public decimal Qtd { get; init; } }

    /// <summary>
    /// The default deposit's balance is derived rather than read: consolidated stock minus the sum
    /// of every other deposit's row. For example, 10 in stock with 3 and 2 elsewhere gives 5.
    /// Products whose result is zero or negative are left out.
    /// </summary>
    private static IQueryable<SaldoCalculado> SaldoPadrao(AppDbContext db, int padraoId) =>
        from p in db.Produtos.AsNoTracking()
        let outros = (from s in db.SaldosDeposito where s.ProdutoId == p.Id && s.DepositoId != padraoId select (decimal?)s.Quantidade).Sum() ?? 0
        where p.EstoqueAtual - outros > 0
        select new SaldoCalculado { P = p, Qtd = p.EstoqueAtual - outros };

    // =========================================================================
    // DEPÓSITOS
    // =========================================================================

    /// <summary>Depósitos, o padrão primeiro.</summary>
    public List<DepositoInfo> ListarDepositos(bool incluirInativos = true)
    {
        using var db = Banco.Criar();
        var padraoId = EstoqueDepositos.PadraoId(db);
        var totais = (from s in db.SaldosDeposito.AsNoTracking()
                      join p in db.Produtos.AsNoTracking() on s.ProdutoId equals p.Id
                      where s.Quantidade > 0 && s.DepositoId != padraoId
                      group new { s.Quantidade, p.PrecoCusto } by s.DepositoId into g
                      select new { Id = g.Key, Produtos = g.Count(), Qtd = g.Sum(x => x.Quantidade), Valor = g.Sum(x => x.Quantidade * x.PrecoCusto) })
           .ToDictionary(x => x.Id);
        // O depósito padrão entra com o saldo calculado (consolidado menos os outros depósitos).
        var padrao = SaldoPadrao(db, padraoId);
        // Replaces any stored row for the default deposit with the derived totals, since the query
        // above skips the default deposit on purpose.
        totais[padraoId] = new
        {
            Id = padraoId, Produtos = padrao.Count(), Qtd = padrao.Sum(x => (decimal?)x.Qtd) ?? 0,
            Valor = padrao.Sum(x => (decimal?)(x.Qtd * x.P.PrecoCusto)) ?? 0
        };
        // Deposits are materialized first so the in-memory totals can be looked up. A deposit
        // without an entry shows zeros.
        return db.Depositos.AsNoTracking()
            .Where(d => incluirInativos || d.Ativo)
            .OrderByDescending(d => d.Padrao).ThenBy(d => d.Nome)
            .ToList()
            .Select(d => totais.TryGetValue(d.Id, out var t)
                ? new DepositoInfo(d.Id, d.Nome, d.Ativo, d.Padrao, t.Produtos, t.Qtd, Math.Round(t.Valor, 2))
                : new DepositoInfo(d.Id, d.Nome, d.Ativo, d.Padrao, 0, 0, 0))
            .ToList();
    }

    /// <summary>Cria (id = 0) ou altera depósito. Inativar exige saldo zero; o padrão nunca pode ser inativado.</summary>
    public Deposito SalvarDeposito(int id, string nome, bool ativo, int usuarioId, string origem = "Desktop")
    {
        var n = (nome ?? "").Trim();
        if (n.Length == 0) throw new RegraNegocioException("Informe o nome do depósito.");
        if (n.Length > 60) throw new RegraNegocioException("O nome do depósito pode ter no máximo 60 caracteres.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        EstoqueDepositos.PadraoId(db);

        // This is a case-insensitive check that ignores the deposit being edited. A concurrent
        // insert can still get past it, and that case is caught as a unique violation on save.
        if (db.Depositos.Any(d => d.Id != id && d.Nome.ToLower() == n.ToLower()))
            throw new RegraNegocioException($"Já existe um depósito chamado \"{n}\".");

        Deposito d;
        if (id == 0)
        {
            d = new Deposito { Nome = n, Ativo = ativo };
            db.Depositos.Add(d);
            Auditoria.Registrar(db, usuarioId, "Depósito criado", n, origem);
        }
        else
        {
            // The row lock makes concurrent edits of the same deposit wait, so the balance check
            // for inactivation and the change it allows apply to the same state.
            d = db.Depositos.FromSqlInterpolated($"SELECT * FROM depositos WHERE id = {id} FOR UPDATE").SingleOrDefault()
                ?? throw new RegraNegocioException("Depósito não encontrado.");
            if (!ativo && d.Ativo)
            {
                if (d.Padrao) throw new RegraNegocioException("O depósito padrão (onde as vendas acontecem) não pode ser inativado.");
                var saldo = db.SaldosDeposito.Where(s => s.DepositoId == id).Sum(s => (decimal?)s.Quantidade) ?? 0;
                if (saldo > 0) throw new RegraNegocioException($"O depósito \"{d.Nome}\" ainda tem mercadoria ({Q(saldo)} unidades). Transfira tudo antes de inativar.");
            }
            var mudancas = new List<string>();
            if (d.Nome != n) mudancas.Add($"nome \"{d.Nome}\" → \"{n}\"");
            if (d.Ativo != ativo) mudancas.Add(ativo ? "reativado" : "inativado");
            // All fields are assigned on every save, but an audit entry is written only when the
            // name or the active flag actually changed.
            d.Nome = n; d.Ativo = ativo; d.AtualizadoEm = DateTime.UtcNow;
            if (mudancas.Count > 0)
                Auditoria.Registrar(db, usuarioId, "Depósito alterado", $"#{d.Id} {n}: {string.Join(", ", mudancas)}", origem);
        }

        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            throw new RegraNegocioException($"Já existe um depósito chamado \"{n}\".");
        }
        tx.Commit();
        return d;
    }

    /// <summary>Exclui depósito sem saldo e sem nenhuma transferência no histórico (auditoria).</summary>
    public void ExcluirDeposito(int id, int usuarioId, string origem = "Desktop")
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // The row is locked so the balance and history checks cannot be overtaken by another
        // change to this deposit.
        var d = db.Depositos.FromSqlInterpolated($"SELECT * FROM depositos WHERE id = {id} FOR UPDATE").SingleOrDefault()
            ?? throw new RegraNegocioException("Depósito não encontrado.");
        if (d.Padrao) throw new RegraNegocioException("O depósito padrão não pode ser excluído.");
        var saldos = db.SaldosDeposito.Where(s => s.DepositoId == id).ToList();
        if (saldos.Any(s => s.Quantidade > 0))
            throw new RegraNegocioException($"O depósito \"{d.Nome}\" ainda tem mercadoria. Transfira tudo antes de excluir.");
        // Transfers reference the deposit, so a deposit with history must be kept and can only be
        // inactivated.
        if (db.TransferenciasEstoque.Any(t => t.OrigemId == id || t.DestinoId == id))
            throw new RegraNegocioException($"O depósito \"{d.Nome}\" tem transferências no histórico e não pode ser excluído. Inative-o.");
        // Only zero or negative rows can remain at this point, and they are removed together with
        // the deposit.
        db.SaldosDeposito.RemoveRange(saldos);
        db.Depositos.Remove(d);
        Auditoria.Registrar(db, usuarioId, "Depósito excluído", d.Nome, origem);
        db.SaveChanges();
        tx.Commit();
    }

    // =========================================================================
    // SALDO POR PRODUTO E CONSULTAS
    // =========================================================================

    /// <summary>Onde o produto tem saldo: o padrão, todos os depósitos ativos + qualquer depósito (inclusive inativo) com qtd > 0. Sem movimento e inativo ficam fora. O padrão mostra o consolidado menos o que está nos outros depósitos.</summary>
    public List<SaldoDepositoInfo> SaldosDoProduto(int produtoId)
    {
        using var db = Banco.Criar();
        var padraoId = EstoqueDepositos.PadraoId(db);
        var p = db.Produtos.AsNoTracking().FirstOrDefault(x => x.Id == produtoId)
                ?? throw new RegraNegocioException("Produto não encontrado.");
        // This assumes at most one balance row per deposit for the product, because a duplicate
        // key would throw.
        var saldos = db.SaldosDeposito.AsNoTracking().Where(s => s.ProdutoId == produtoId).ToDictionary(s => s.DepositoId, s => s.Quantidade);
        // Saldo do padrão = consolidado menos a soma dos outros depósitos.
        var outros = saldos.Where(kv => kv.Key != padraoId).Sum(kv => kv.Value);
        return (from d in db.Depositos.AsNoTracking() orderby d.Padrao descending, d.Nome select new { d.Ativo, d })
            .ToList()
            .Where(x => x.Ativo || x.d.Padrao || saldos.TryGetValue(x.d.Id, out var q) && q > 0)
            .Select(x => new SaldoDepositoInfo(p.Id, p.Codigo, p.Nome, p.Unidade, x.d.Id, x.d.Nome, x.d.Padrao,
                                               x.d.Id == padraoId ? Math.Max(0, p.EstoqueAtual - outros) : saldos.GetValueOrDefault(x.d.Id), p.EstoqueAtual, p.PrecoCusto))
            .ToList();
    }

    /// <summary>Produtos com saldo no depósito, por nome. O padrão mostra o saldo calculado (consolidado menos os
    /// outros depósitos). Busca pelo código ou código de barras exatos, ou pelo pedaço do nome ou do código.</summary>
    public List<SaldoDepositoInfo> SaldosPorProduto(int depositoId, string? busca = null)
    {
        using var db = Banco.Criar();
        var padraoId = EstoqueDepositos.PadraoId(db);
        var dep = db.Depositos.AsNoTracking().FirstOrDefault(d => d.Id == depositoId)
                  ?? throw new RegraNegocioException("Depósito não encontrado.");
        var linhas = depositoId == padraoId
            ? SaldoPadrao(db, padraoId)
            : from s in db.SaldosDeposito.AsNoTracking()
              join p in db.Produtos.AsNoTracking() on s.ProdutoId equals p.Id
              where s.DepositoId == depositoId && s.Quantidade > 0
              select new SaldoCalculado { P = p, Qtd = s.Quantidade };
        if (!string.IsNullOrWhiteSpace(busca))
        {
            var t = busca.Trim();
            // Os curingas do LIKE digitados valem como texto, como na busca do catálogo.
            var padrao = "%" + t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            linhas = linhas.Where(x => x.P.Codigo == t || x.P.CodigoBarras == t
                || EF.Functions.ILike(x.P.Nome, padrao) || EF.Functions.ILike(x.P.Codigo, padrao));
        }
        return linhas.OrderBy(x => x.P.Nome).ThenBy(x => x.P.Id)
            .Select(x => new { x.P.Id, x.P.Codigo, x.P.Nome, x.P.Unidade, x.Qtd, x.P.EstoqueAtual, x.P.PrecoCusto })
            .ToList()
            .Select(x => new SaldoDepositoInfo(x.Id, x.Codigo, x.Nome, x.Unidade, dep.Id, dep.Nome, dep.Padrao,
                x.Qtd, x.EstoqueAtual, x.PrecoCusto))
            .ToList();
    }

    /// <summary>Transferências do período (dias locais, os dois inclusive), as mais recentes primeiro, até 1.000.
    /// Com <paramref name="depositoId"/>, só as que saíram dele ou entraram nele.</summary>
    public List<TransferenciaInfo> Historico(DateTime de, DateTime ate, int? depositoId = null, int limite = 1000)
    {
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        var q = db.TransferenciasEstoque.AsNoTracking().Where(t => t.CriadoEm >= ini && t.CriadoEm < fim);
        if (depositoId is int did)
            q = q.Where(t => t.OrigemId == did || t.DestinoId == did);
        return q.OrderByDescending(t => t.CriadoEm).ThenByDescending(t => t.Id).Take(limite)
            .Select(t => new TransferenciaInfo(t.Id, t.CriadoEm, t.ProdutoId, t.Produto!.Codigo, t.Produto.Nome, t.Produto.Unidade,
                t.Origem!.Nome, t.Destino!.Nome, t.Quantidade,
                db.Usuarios.Where(u => u.Id == t.UsuarioId).Select(u => u.Nome).FirstOrDefault() ?? "",
                t.Observacao ?? ""))
            .ToList();
    }

    /// <summary>Quantos depósitos ativos existem (para decidir se a origem pode ser "Todos").</summary>
    public int DepositosAtivos()
    {
        using var db = Banco.Criar();
        EstoqueDepositos.PadraoId(db);
        return db.Depositos.Count(d => d.Ativo);
    }

    /// <summary>
    /// Verificação do calibrar: produtos cuja soma por depósito diverge do consolidado.
    /// </summary>
    public List<(int ProdutoId, decimal Consolidado, decimal Soma)> Divergencias()
    {
        using var db = Banco.Criar();
        // Soma por produto calculada no banco (uma linha por produto) em vez de carregar todos os saldos em memória e agrupar.
        var somas = db.SaldosDeposito.AsNoTracking().GroupBy(s => s.ProdutoId)
            .Select(g => new { Id = g.Key, Soma = g.Sum(s => s.Quantidade) })
            .ToDictionary(x => x.Id, x => x.Soma);
        return (from p in db.Produtos.AsNoTracking() select new { p.Id, p.EstoqueAtual })
            .ToList()
            .Select(p => new { p.Id, p.EstoqueAtual, Soma = somas.GetValueOrDefault(p.Id) })
            .Where(x => x.EstoqueAtual != x.Soma)
            .Select(x => (x.Id, x.EstoqueAtual, x.Soma))
            .ToList();
    }

    // =========================================================================
    // TRANSFERÊNCIA
    // =========================================================================

    /// <summary>
    /// Transferência entre depósitos: move saldo sem mexer no consolidado,
    /// grava a transferência + 2 linhas no extrato com documento "TRF {id}" e a auditoria.
    /// </summary>
    public TransferenciaEstoque Transferir(int produtoId, int origemId, int destinoId, decimal quantidade,
                                           string? observacao, int usuarioId, string origem = "Desktop")
    {
        // Rounding happens before the checks, so 0.0004 becomes 0 and is rejected.
        quantidade = Math.Round(quantidade, 3);
        if (quantidade <= 0) throw new RegraNegocioException("A quantidade deve ser maior que zero.");
        if (quantidade > 99_999_999m) throw new RegraNegocioException("Quantidade muito alta. Confira o valor digitado.");
        if (origemId == destinoId) throw new RegraNegocioException("Escolha depósitos de origem e destino diferentes.");
        var obs = string.IsNullOrWhiteSpace(observacao) ? null : observacao.Trim();
        // Observations longer than 300 characters are cut rather than rejected.
        if (obs != null && obs.Length > 300) obs = obs[..300];

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();        // trava o produto antes de validar o saldo
        var p = MotorEstoque.Travar(db, [produtoId]).GetValueOrDefault(produtoId) ?? throw new RegraNegocioException("Produto não encontrado.");
        var depositos = db.Depositos.AsNoTracking().Where(d => d.Id == origemId || d.Id == destinoId).ToDictionary(d => d.Id);
        if (!depositos.TryGetValue(origemId, out var origemDep)) throw new RegraNegocioException("Depósito de origem não encontrado.");
        if (!depositos.TryGetValue(destinoId, out var destinoDep)) throw new RegraNegocioException("Depósito de destino não encontrado.");
        // Only the destination has to be active. An inactive origin can still be emptied.
        if (!destinoDep.Ativo) throw new RegraNegocioException($"O depósito \"{destinoDep.Nome}\" está inativo.");

        // Runs after the product lock, so no other transfer of this product can change its
        // balances in between.
        EstoqueDepositos.Sincronizar(db, p);                  // saldos legados → depósito padrão (dentro da trava)
        // Saved first so the FOR UPDATE query below sees any rows this sync inserted or changed.
        db.SaveChanges();                                     // grava o acerto antes de travar os saldos
        // Trava as duas linhas de saldo sempre na mesma ordem de depósito.
        int[] ids = new[] { origemId, destinoId }.OrderBy(i => i).ToArray();
        var linhas = db.SaldosDeposito
            .FromSqlInterpolated($"SELECT * FROM saldos_deposito WHERE produto_id = {produtoId} AND deposito_id = ANY({ids}) ORDER BY deposito_id FOR UPDATE")
            .ToDictionary(s => s.DepositoId);
        var so = linhas.GetValueOrDefault(origemId);
        var qtOrigem = so?.Quantidade ?? 0;
        if (quantidade > qtOrigem)
            throw new RegraNegocioException($"Saldo insuficiente de \"{p.Nome}\" em {origemDep.Nome}: há {Q(qtOrigem)} {p.Unidade}.");
        var sd = linhas.GetValueOrDefault(destinoId);
        if (sd == null)
        {
            sd = new SaldoDeposito { DepositoId = destinoId, ProdutoId = produtoId };
            db.SaldosDeposito.Add(sd);
        }
        // Saldo anterior de cada depósito, para o extrato.
        var desOrigem = so!.Quantidade;
        var desDestino = sd.Quantidade;
        so.Quantidade -= quantidade;
        sd.Quantidade += quantidade;
        so.AtualizadoEm = sd.AtualizadoEm = DateTime.UtcNow;
        // Recalcula o indisponível do produto com os saldos já alterados.
        var indisponivelAgora = EstoqueDepositos.Indisponivel(EstoqueDepositos.Saldos(db, [produtoId])[produtoId], EstoqueDepositos.Carregar(db));
        // Assigned only when the value differs, so an unchanged product is not marked as modified.
        if (p.EstoqueIndisponivel != indisponivelAgora) p.EstoqueIndisponivel = indisponivelAgora;

        var t = new TransferenciaEstoque
        {
            ProdutoId = produtoId, OrigemId = origemId, DestinoId = destinoId,
            Quantidade = quantidade, UsuarioId = usuarioId, Observacao = obs
        };
        db.TransferenciasEstoque.Add(t);
        EstoqueServico.ExigirSaldoValido(db);                 // rede de segurança (total consolidado não muda)
        // The first save assigns t.Id, which the "TRF {id}" document and the stock-history texts
        // need.
        db.SaveChanges();

        var doc = Documento(t.Id);
        var texto = $"Transferência #{t.Id}: {origemDep.Nome} → {destinoDep.Nome}" + (obs == null ? "" : $" — {obs}");
        MovimentoEstoque Mov(TipoMovimento tipo, string detalhe)
        {
            var observacao = texto + " · " + detalhe;
            return new MovimentoEstoque
            {
                ProdutoId = p.Id, Tipo = tipo, Quantidade = quantidade,
                SaldoAnterior = p.EstoqueAtual, SaldoPosterior = p.EstoqueAtual, CustoUnitario = p.PrecoCusto,
                Documento = doc, Motivo = MotivoMovimento.Transferencia, UsuarioId = usuarioId, Origem = origem,
                Observacao = observacao.Length > 500 ? observacao[..500] : observacao
            };
        }
        db.MovimentosEstoque.Add(Mov(TipoMovimento.Saida, $"{origemDep.Nome}: {Q(desOrigem)} → {Q(so.Quantidade)}"));
        db.MovimentosEstoque.Add(Mov(TipoMovimento.Entrada, $"{destinoDep.Nome}: {Q(desDestino)} → {Q(sd.Quantidade)}"));
        Auditoria.Registrar(db, usuarioId, "Transferência de estoque",
            $"{doc} · {p.Codigo} {p.Nome} · {Q(quantidade)} {p.Unidade} · {origemDep.Nome} → {destinoDep.Nome}"
            + (obs == null ? "" : $" · {obs}"), origem);
        db.SaveChanges();
        tx.Commit();
        return t;
    }
}
