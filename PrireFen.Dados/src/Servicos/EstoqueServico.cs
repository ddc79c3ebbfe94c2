using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class EstoqueServico
{
    public MovimentoEstoque Movimentar(int produtoId, TipoMovimento tipo, decimal quantidade,
        decimal? custoUnitario = null, string? documento = null, string? observacao = null, int? usuarioId = null,
        string origem = "Desktop", string? lote = null, DateOnly? validade = null, DateOnly? fabricacao = null)
    {
        // Lot data is checked before the database is opened, so invalid input never starts a
        // transaction. Only an entry may carry a lot, and a validity or manufacturing date without
        // a lot number is rejected.
        string? numeroLote = null;
        if (!string.IsNullOrWhiteSpace(lote))
        {
            if (tipo != TipoMovimento.Entrada)
                throw new RegraNegocioException("O lote só é informado na entrada de mercadoria.");
            // The quantity is passed by reference, so lot validation may change the amount that is
            // recorded.
            numeroLote = ControleEstoqueServico.ValidarLote(lote, fabricacao, validade, ref quantidade);
        }
        else if (validade is not null || fabricacao is not null)
        {
            throw new RegraNegocioException("Informe o número do lote junto com a validade.");
        }

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        // The product row is locked before its balance is read. Aplicar below relies on the
        // product already being locked.
        var produtos = MotorEstoque.Travar(db, [produtoId]);
        var p = produtos.GetValueOrDefault(produtoId)
                ?? throw new RegraNegocioException("Produto não encontrado.");
        if (tipo == TipoMovimento.Entrada)
            PostoServico.ExigirLmcAbertoParaEntrada(db, [p]);

        Lote? loteEntrada = null;
        if (numeroLote is not null)
        {
            if (!p.ControlaLote)
                throw new RegraNegocioException($"O produto \"{p.Nome}\" não controla lote. Ative o controle de lote no cadastro do produto.");
            // The lot is created or increased before the movement so its text can be put at the
            // start of the observation.
            loteEntrada = ControleEstoqueServico.SomarAoLote(db, p.Id, numeroLote, fabricacao, validade, quantidade);
            observacao = ControleEstoqueServico.TextoLote(loteEntrada) +
                         (string.IsNullOrWhiteSpace(observacao) ? "" : " — " + observacao.Trim());
        }

        var m = Aplicar(db, p, tipo, quantidade, custoUnitario, documento, observacao, usuarioId, origem);
        if (loteEntrada is not null)
        {
            // The lot link is set after Aplicar has produced the movement, which is why a second
            // SaveChanges is needed.
            m.LoteId = loteEntrada.Id;
            db.SaveChanges();
        }
        // Lots are consumed only when the balance actually fell, by the amount it fell. For
        // example, 10 before and 7 after consumes 3.
        if (p.ControlaLote && m.SaldoPosterior < m.SaldoAnterior)
            LotesFefo.Consumir(db, p.Id, m.SaldoAnterior - m.SaldoPosterior);

        // Any exception before this point disposes the transaction without a commit, so the lot,
        // the movement and the balance are never saved separately.
        tx.Commit();
        return m;
    }

    /// <summary>Toda alteração de saldo (estoque do produto ou do depósito) que o deixe negativo só passa
    /// se o produto aceitar saldo negativo. Roda pouco antes do commit e aproveita as Entries e o Local já
    /// rastreados, sem ler produto nem depósito de novo.</summary>
    internal static void ExigirSaldoValido(AppDbContext db)
    {
        foreach (var entrada in db.ChangeTracker.Entries<Produto>()
                     .Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            var p = entrada.Entity;
            // A negative balance fails only when it is new or lower than the stored value. An
            // original of -5 that becomes -3 passes, while -3 that becomes -5 is checked.
            if (p.EstoqueAtual >= 0) continue;
            if (entrada.State == EntityState.Added
                || p.EstoqueAtual < entrada.Property(x => x.EstoqueAtual).OriginalValue)
                if (!MotorEstoque.AceitaNegativo(db, p))
                    throw new RegraNegocioException($"O estoque do produto não pode ficar negativo (\"{p.Nome}\").");
        }
        foreach (var entrada in db.ChangeTracker.Entries<SaldoDeposito>()
                     .Where(e => e.State is EntityState.Added or EntityState.Modified))
        {
            var s = entrada.Entity;
            if (s.Quantidade >= 0) continue;
            if (entrada.State == EntityState.Added
                || s.Quantidade < entrada.Property(x => x.Quantidade).OriginalValue)
            {
                // Only the tracked Local set is searched. A product that is not tracked is treated
                // as not accepting a negative balance.
                var p = db.Produtos.Local.FirstOrDefault(x => x.Id == s.ProdutoId);
                if (p is null || !MotorEstoque.AceitaNegativo(db, p))
                    throw new RegraNegocioException("O saldo do depósito não pode ficar negativo.");
            }
        }
    }

    /// <summary>Aplica um movimento de 1 item em um produto já travado. O chamador faz o Commit.
    /// Wrapper fino de <see cref="MotorEstoque"/> (um item).</summary>
    internal static MovimentoEstoque Aplicar(AppDbContext db, Produto p, TipoMovimento tipo, decimal quantidade,
        decimal? custoUnitario, string? documento, string? observacao,
        int? usuarioId = null, string origem = "Desktop")
    {
        // The LMC check is left to the caller. Movimentar performs it for entries only. Os lotes também
        // ficam com o chamador (entrada de lote, perda, baixa pelo vencimento): o motor não mexe neles aqui.
        var resultado = MotorEstoque.Aplicar(db, new Dictionary<int, Produto> { [p.Id] = p },
        [
            new MovimentoLote(p.Id, tipo, quantidade)
            {
                Custo = custoUnitario, Documento = documento, Observacao = observacao
            }
        ], usuarioId, origem, forcarNegativo: false, moverLotes: false);
        // No movement back means the product does not control stock.
        return resultado.Movimentos.Count == 1
            ? resultado.Movimentos[0]
            : throw new RegraNegocioException($"\"{p.Nome}\" não controla estoque: não há saldo para movimentar.");
    }

    /// <summary>Dá entrada em uma nota de compra cadastrada: um movimento de Entrada por item, já com
    /// fornecedor, custo e documento. Tudo numa transação: ou a nota inteira entra no estoque, ou nada entra.</summary>
    public int EntradaNota(int? fornecedorId, string? documento, IReadOnlyList<ItemEntradaNota> itens, int usuarioId)
    {
        // An empty invoice is rejected before any connection is opened.
        if (itens.Count == 0) throw new RegraNegocioException("Adicione ao menos um item.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var (fornecedor, doc) = AplicarEntradaNota(db, fornecedorId, documento, itens, usuarioId);
        // The audit record shares the transaction, so it is saved only if every item is entered.
        Auditoria.Registrar(db, usuarioId, "Entrada por nota",
            $"{doc ?? "(sem número)"} · {fornecedor?.Nome ?? "sem fornecedor"} · {itens.Count} item(ns)", "Desktop");
        db.SaveChanges();
        tx.Commit();
        return itens.Count;
    }

    /// <summary>Parte reutilizável: aplica uma entrada por nota em um db já aberto, SEM tx próprio e SEM
    /// commit. Devolve o fornecedor e o documento da nota (normalizados) para o chamador compor sua
    /// própria auditoria.</summary>
    internal static (Fornecedor? Fornecedor, string? Documento) AplicarEntradaNota(AppDbContext db,
        int? fornecedorId, string? documento, IReadOnlyList<ItemEntradaNota> itens, int usuarioId)
    {
        var fornecedor = fornecedorId is int fid
            ? db.Fornecedores.Find(fid) ?? throw new RegraNegocioException("Fornecedor não encontrado.")
            : null;
        // All products on the invoice are locked in a single call, before any balance changes.
        var produtos = MotorEstoque.Travar(db, itens.Select(i => i.ProdutoId));
        if (itens.Any(i => !produtos.ContainsKey(i.ProdutoId)))
            throw new RegraNegocioException("Produto não encontrado.");
        PostoServico.ExigirLmcAbertoParaEntrada(db, produtos.Values);

        string? doc = string.IsNullOrWhiteSpace(documento) ? null : documento.Trim();
        var movimentos = new List<MovimentoLote>(itens.Count);
        foreach (var i in itens)
        {
            var p = produtos[i.ProdutoId];
            // One item that does not control stock fails the whole invoice.
            if (!MotorEstoque.Controla(p))
                throw new RegraNegocioException($"\"{p.Nome}\" não controla estoque: não há saldo para movimentar.");
            var qtd = i.Quantidade;
            var observacao = fornecedor is null ? "Entrada por nota" : "Fornecedor: " + fornecedor.Nome;
            Lote? loteEntrada = null;
            if (!string.IsNullOrWhiteSpace(i.Lote))
            {
                if (!p.ControlaLote)
                    throw new RegraNegocioException($"O produto \"{p.Nome}\" não controla lote: deixe o lote em branco.");
                // Invoice entries have no manufacturing date. The quantity may be adjusted here,
                // like in Movimentar.
                var numeroLote = ControleEstoqueServico.ValidarLote(i.Lote, null, i.Validade, ref qtd);
                loteEntrada = ControleEstoqueServico.SomarAoLote(db, p.Id, numeroLote, null, i.Validade, qtd);
                observacao = ControleEstoqueServico.TextoLote(loteEntrada) + " · " + observacao;
            }
            else if (i.Validade is not null)
            {
                throw new RegraNegocioException($"Informe o número do lote de \"{p.Nome}\" junto com a validade.");
            }
            movimentos.Add(new MovimentoLote(p.Id, TipoMovimento.Entrada, qtd)
            {
                Custo = i.CustoUnitario, Documento = doc, Observacao = observacao,
                FornecedorId = fornecedor?.Id, LoteId = loteEntrada?.Id
            });
        }
        // Every item goes to the engine in one call after all the lots are prepared.
        // Os lotes já receberam a quantidade em SomarAoLote: o motor não mexe neles de novo.
        MotorEstoque.Aplicar(db, produtos, movimentos, usuarioId, "Desktop", forcarNegativo: false, moverLotes: false);
        return (fornecedor, doc);
    }

    public List<MovimentoEstoque> ListarMovimentos(DateTime de, DateTime ate, int? produtoId = null, int limite = 2000)
    {
        // Local day boundaries are converted to UTC. The end is exclusive at midnight after "ate",
        // so de = ate covers one full day, and any time of day is ignored.
        var ini = DateTime.SpecifyKind(de.Date, DateTimeKind.Local).ToUniversalTime();
        var fim = DateTime.SpecifyKind(ate.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();
        using var db = Banco.Criar();
        // Results are newest first, with Id breaking ties, and are capped at "limite".
        return db.MovimentosEstoque.AsNoTracking().Include(m => m.Produto).Include(m => m.Usuario)
            .Where(m => m.CriadoEm >= ini && m.CriadoEm < fim)
            .Where(m => produtoId == null || m.ProdutoId == produtoId)
            .OrderByDescending(m => m.CriadoEm).ThenByDescending(m => m.Id).Take(limite).ToList();
    }
}

/// <summary>Item de uma nota de compra a dar entrada em estoque. Lote opcional: informado, o item vai
/// para o lote, com validade; em branco, a validade também fica em branco.</summary>
public record ItemEntradaNota(int ProdutoId, decimal Quantidade, decimal? CustoUnitario,
    string? Lote = null, DateOnly? Validade = null);
