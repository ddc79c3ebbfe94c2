/*
 * Runs cash-register sessions (caixas) per terminal in PostgreSQL through EF Core: opening, cash
 * entries, summaries, closing and history. Each public method opens its own context with
 * Banco.Criar, so no tracked state carries over between calls. Writes that depend on the balance
 * or on the open state start a transaction, lock the caixa row with TravarAberto, compute the
 * expected cash, then save and commit. Expected amounts come from EsperadoPorForma: one raw SQL
 * union over every movement tied to the caixa, then an in-memory split of older card refunds
 * between card and debit.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class CaixaServico
{
    /// <summary>
    /// Used by the quick check, by the count taken under the lock and by the unique-constraint
    /// catch in Abrir, so all three rejections read the same.
    /// </summary>
    public const string MensagemJaAberto = "Já existe um caixa aberto neste computador.";

    // Chave do advisory lock que serializa a abertura de caixas: duas aberturas simultâneas em terminais diferentes
    // não podem, cada uma, enxergar "0 abertos" e burlar o limite.
    private const long TravaEdicao = 6_287_943_452_421_800_241L;

    /// <summary>Caixa ainda aberto deste terminal, ou <c>null</c>.</summary>
    public Caixa? ObterAberto(string terminal)
    {
        using var db = Banco.Criar();
        // With no OrderBy, the first matching open row is returned; Abrir refuses a second open
        // caixa on the same terminal, so normally there is at most one.
        return db.Caixas.AsNoTracking().Include(c => c.UsuarioAbertura)
            .FirstOrDefault(c => c.Terminal == terminal && c.FechadoEm == null);
    }

    /// <summary>
    /// Delegates with the current edition, Edicao.Atual.
    /// </summary>
    public Caixa Abrir(string terminal, decimal valorAbertura, int usuarioId) => Abrir(terminal, valorAbertura, usuarioId, Edicao.Atual);

    public Caixa Abrir(string terminal, decimal valorAbertura, int usuarioId, Edicao edicao)
    {
        // Zero is accepted as an opening amount; only negatives are rejected.
        if (valorAbertura < 0)
            throw new RegraNegocioException("O valor de abertura não pode ser negativo.");

        using var db = Banco.Criar();

        // Caminho AMIGÁVEL (traduz a exceção em RegraNegocioException, preservando o caráter informativo)...
        if (db.Caixas.Any(c => c.Terminal == terminal && c.FechadoEm == null))
            throw new RegraNegocioException(MensagemJaAberto);

        // ...e a SALVAGUARDA no banco: o índice único parcial barra dois caixas abertos no mesmo terminal mesmo quando
        // duas aberturas acontecem no EXATO mesmo instante (a checagem de cima passa nas duas — corrida entre processos).
        try
        {
            // A null Limites, or a CaixasAbertos of zero or less, means no edition limit, and the
            // license reservation below is used instead.
            LimitesEdicao? limites = edicao.Limites;
            IDbContextTransaction? trava = null;

            if (limites is not null && limites.CaixasAbertos > 0)
            {
                // Edição que limita caixas conta os abertos no banco, SERIALIZADO por advisory lock + leitura sem cache:
                // duas aberturas simultâneas em terminais diferentes não podem cada uma enxergar "0 abertos".
                trava = db.Database.BeginTransaction();
                // pg_advisory_xact_lock is held until the transaction commits or rolls back, so a
                // concurrent opener blocks here until this one finishes and then counts the new
                // row.
                db.Database.ExecuteSql($"SELECT pg_advisory_xact_lock({TravaEdicao})");
                // The open rows are read again under the lock, so a caixa committed by a competing
                // opener after the first Any check is seen here.
                List<string> abertos = [.. db.Caixas.AsNoTracking().Where(c => c.FechadoEm == null).Select(c => c.Terminal)];

                if (abertos.Any(t => t == terminal))
                    throw new RegraNegocioException(MensagemJaAberto);

                // Example: with CaixasAbertos = 1 and one caixa open on another terminal, Count 1
                // >= 1 rejects the opening, and the message names the open terminals.
                if (abertos.Count >= limites.CaixasAbertos)
                    throw new RegraNegocioException(
                        $"Já existe um caixa aberto ({string.Join(", ", abertos)}). Feche-o antes de abrir outro.");
            }
            else
            {
                // Sem limite de edição, a vaga é reservada pela licença e fica atada a esta transação.
                trava = Licencas.ReservarVagaDeCaixa(db, terminal);
            }

            // Disposing the transaction without Commit rolls it back and releases the advisory
            // lock, for example when SaveChanges throws. trava may be null, which using and
            // trava?.Commit both tolerate.
            using (trava)
            {
                var caixa = new Caixa
                {
                    Terminal = terminal,
                    ValorAbertura = Math.Round(valorAbertura, 2),
                    UsuarioAberturaId = usuarioId
                };
                db.Caixas.Add(caixa);
                Auditoria.Registrar(db, usuarioId, "Caixa aberto", $"Terminal {terminal} · troco inicial {valorAbertura:N2}", "Desktop");
                // The caixa row and its audit record are saved together in one SaveChanges, before
                // the commit releases the lock.
                db.SaveChanges();
                trava?.Commit();
                return caixa;
            }
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException p && p.SqlState == "23505"
            && p.ConstraintName == "ux_caixas_terminal_aberto")
        {
            // SQLSTATE 23505 is PostgreSQL's unique_violation. Only a violation of this constraint
            // is translated; any other update error propagates unchanged.
            throw new RegraNegocioException(MensagemJaAberto);
        }
    }

    public void Lancar(int caixaId, TipoLancamentoCaixa tipo, decimal valor, string? descricao, int usuarioId,
        int? autorizadoPorId = null)
    {
        if (valor <= 0)
            throw new RegraNegocioException("Informe um valor maior que zero.");
        // Rounded before the sangria comparison and before storage, so 12.347 is checked and saved
        // as 12.35.
        valor = Math.Round(valor, 2);

        using var db = Banco.Criar();
        // Trava pessimista: serializa lançamentos concorrentes neste caixa, da conferência do saldo até o registro.
        using var tx = db.Database.BeginTransaction();
        // The row lock (FOR UPDATE) makes concurrent Lancar or Fechar calls on this caixa wait
        // until Commit, so the balance checked below cannot change before this entry is saved.
        var caixa = TravarAberto(db, caixaId);

        // Sangria não pode passar do dinheiro no caixa e, acima do limite configurado, exige supervisor.
        Usuario? autorizado = null;
        if (tipo == TipoLancamentoCaixa.Sangria)
        {
            // Example: opening amount 100, cash sales 50 and an earlier sangria of 30 give 120
            // available, so a withdrawal of 130 is rejected.
            decimal disponivel = DinheiroEsperado(db, caixa);
            if (valor > disponivel)
                throw new RegraNegocioException(
                    $"Retirada maior que o dinheiro no caixa (R$ {disponivel:N2}).");

            PdvRegras.Regras regras = PdvRegras.Ler(db);

            // A supervisor making the withdrawal needs no second authorization. Otherwise
            // Supervisor.Exigir checks autorizadoPorId, and the user it returns is named in the
            // audit text.
            if (regras.SangriaExigeSupervisor(valor) && !Supervisor.EhSupervisor(db, usuarioId))
                autorizado = Supervisor.Exigir(
                    db, autorizadoPorId, $"Retirada acima de R$ {regras.SangriaMaxSemSupervisor:N2} exige autorização do supervisor.");
        }

        // The description is stored trimmed and cut to 200 characters, while the audit line below
        // gets the full trimmed text.
        db.LancamentosCaixa.Add(new LancamentoCaixa
        {
            CaixaId = caixaId,
            Tipo = tipo,
            Valor = valor,
            UsuarioId = usuarioId,
            Descricao = string.IsNullOrWhiteSpace(descricao) ? null : Limitar(descricao.Trim(), 200)
        });
        Auditoria.Registrar(db, usuarioId, tipo == TipoLancamentoCaixa.Sangria ? "Sangria" : "Suprimento",
            $"Caixa {caixaId} · {valor:N2}" + (string.IsNullOrWhiteSpace(descricao) ? "" : " · " + descricao.Trim())
                + (autorizado == null ? "" : " · liberado por " + autorizado.Nome), "Desktop");
        db.SaveChanges();
        // Committing releases the row lock taken by TravarAberto.
        tx.Commit();
    }

    /// <summary>Resumo de um caixa: vendas por forma, lançamentos e o dinheiro que deveria estar nele.</summary>
    public ResumoCaixa Resumo(int caixaId)
    {
        using var db = Banco.Criar();
        var c = db.Caixas.AsNoTracking().Include(x => x.UsuarioAbertura).Include(x => x.UsuarioFechamento)
            .FirstOrDefault(x => x.Id == caixaId)
            ?? throw new RegraNegocioException("Caixa não encontrado.");

        // These queries stay deferred, so each Count and Sum in the constructor call below runs
        // its own query.
        var vendasDoCaixa = db.Vendas.AsNoTracking().Where(v => v.CaixaId == caixaId);
        var vendasAtivas = vendasDoCaixa.Where(v => v.Status == StatusVenda.Concluida);

        // Vendas com rateio: agrupadas pela forma de cada pagamento.
        var porForma = db.VendaPagamentos.AsNoTracking()
            .Where(p => p.Venda.CaixaId == caixaId && p.Venda.Status == StatusVenda.Concluida)
            .GroupBy(p => p.Forma)
            .Select(g => new { Forma = g.Key, Total = g.Sum(p => p.Valor), Qtd = g.Count() })
            .ToList();

        // Vendas sem rateio: a venda inteira cai na forma do cabeçalho.
        var porFormaLegado = vendasAtivas
            .Where(v => !v.Pagamentos.Any())
            .GroupBy(v => v.FormaPagamento)
            .Select(g => new { Forma = g.Key, Total = g.Sum(v => v.Total), Qtd = g.Count() })
            .ToList();

        // Split-payment totals and header totals for the same forma are merged and summed, then
        // ordered by the enum value.
        var formas = porForma
            .Concat(porFormaLegado)
            .GroupBy(x => x.Forma)
            .OrderBy(g => g.Key)
            .Select(g => (Forma: g.Key, Total: g.Sum(x => x.Total), Qtd: g.Sum(x => x.Qtd)))
            .ToList();

        var lancamentos = db.LancamentosCaixa.AsNoTracking().Include(l => l.Usuario)
            .Where(l => l.CaixaId == caixaId)
            .OrderBy(l => l.Id)
            .ToList();

        var devolucoes = db.Devolucoes.AsNoTracking()
            .Where(d => d.CaixaId == caixaId)
            .Select(d => new { d.Reembolso, d.Valor })
            .ToList();

        // The expected cash comes from EsperadoPorForma, which also counts pedidos, recibos,
        // recebimentos, baixas and devolutions. It therefore cannot be rebuilt from the other
        // totals passed here.
        return new ResumoCaixa(
            c,
            vendasAtivas.Count(),
            vendasDoCaixa.Count(v => v.Status == StatusVenda.Cancelada),
            vendasAtivas.Sum(v => (decimal?)v.Total) ?? 0m,
            formas,
            lancamentos.Where(l => l.Tipo == TipoLancamentoCaixa.Suprimento).Sum(l => l.Valor),
            lancamentos.Where(l => l.Tipo == TipoLancamentoCaixa.Sangria).Sum(l => l.Valor),
            DinheiroEsperado(db, c),
            lancamentos,
            devolucoes.Where(d => d.Reembolso == ReembolsoDevolucao.Dinheiro).Sum(d => d.Valor),
            devolucoes.Count);
    }

    public Caixa Fechar(int caixaId, decimal valorContado, string? observacao, int usuarioId)
    {
        if (valorContado < 0)
            throw new RegraNegocioException("Valor contado inválido.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // Lock first, then compute: no Lancar on this caixa can land between the expected-cash
        // calculation and the close.
        var caixa = TravarAberto(db, caixaId);

        caixa.ValorEsperado = DinheiroEsperado(db, caixa);
        caixa.ValorContado = Math.Round(valorContado, 2);
        caixa.FechadoEm = DateTime.UtcNow;
        caixa.UsuarioFechamentoId = usuarioId;
        // Unlike descriptions in Lancar, the observation is trimmed but not length-limited here.
        caixa.Observacao = string.IsNullOrWhiteSpace(observacao) ? null : observacao.Trim();

        // The difference is counted minus expected: counted 95 against expected 100 is logged as
        // -5.00.
        Auditoria.Registrar(db, usuarioId, "Caixa fechado",
            $"Caixa {caixaId} · esperado {caixa.ValorEsperado:N2} · contado {caixa.ValorContado:N2} · diferença {caixa.ValorContado - caixa.ValorEsperado:N2}",
            "Desktop");

        db.SaveChanges();
        tx.Commit();
        return caixa;
    }

    public List<Caixa> Historico(DateTime de, DateTime ate)
    {
        // Periodo.EmUtc turns the dates into a UTC range, and the filter below treats it as
        // half-open, [ini, fim).
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        // At most 500 caixas are returned, the most recently created first.
        return db.Caixas.AsNoTracking()
            .Include(c => c.UsuarioAbertura)
            .Include(c => c.UsuarioFechamento)
            .Where(c => c.CriadoEm >= ini && c.CriadoEm < fim)
            .OrderByDescending(c => c.CriadoEm)
            .Take(500)
            .ToList();
    }

    /// <summary>Quanto de dinheiro deveria estar no caixa agora, em aberto ou fechado: troco inicial + recebimentos em
    /// dinheiro + suprimentos − sangrias.</summary>
    public decimal DinheiroEsperado(int caixaId)
    {
        using var db = Banco.Criar();
        var caixa = db.Caixas.AsNoTracking().FirstOrDefault(c => c.Id == caixaId)
            ?? throw new RegraNegocioException("Caixa não encontrado.");

        // Works for open and closed caixas alike; no lock is taken.
        return DinheiroEsperado(db, caixa);
    }

    /// <summary>
    /// The Dinheiro key is always seeded with the opening amount in EsperadoPorForma, so this
    /// returns at least that value.
    /// </summary>
    internal static decimal DinheiroEsperado(AppDbContext db, Caixa caixa)
        => EsperadoPorForma(db, caixa).GetValueOrDefault(FormaPagamento.Dinheiro);

    /// <summary>Carrega a linha do caixa COM TRAVA EXCLUSIVA (SELECT ... FOR UPDATE) e de leitura FRESCA, nunca do
    /// cache da sessão.</summary>
    internal static Caixa Travar(AppDbContext db, int caixaId)
    {
        // FromSqlInterpolated sends caixaId as a parameter. FOR UPDATE only holds within an open
        // transaction, so Lancar and Fechar begin one before calling. A missing row becomes a
        // RegraNegocioException.
        return OrdemTravas.Frescos(db, db.Caixas.FromSqlInterpolated(
            $"SELECT * FROM caixas WHERE id = {caixaId} FOR UPDATE"))
            .SingleOrDefault()
            ?? throw new RegraNegocioException("Caixa não encontrado.");
    }

    internal static void ExigirAberto(Caixa caixa)
    {
        if (!caixa.Aberto)
            throw new RegraNegocioException("Este caixa já foi fechado.");
    }

    internal static Caixa TravarAberto(AppDbContext db, int caixaId)
    {
        // The row is locked before the open state is checked, so no concurrent close can happen
        // between the check and the caller's write.
        Caixa caixa = Travar(db, caixaId);
        ExigirAberto(caixa);
        return caixa;
    }

    public LancamentoCaixa Lancar(LancamentoCaixaNovo n)
    {
        // Always throws the exception built by RecursoIndisponivel.Erro; the same holds for the
        // three overloads below.
        throw RecursoIndisponivel.Erro("Lançamento de caixa com chave");
    }

    public Caixa Fechar(FechamentoNovo f)
    {
        throw RecursoIndisponivel.Erro("Fechamento por forma");
    }

    public Caixa Suspender(int caixaId, int usuarioId)
    {
        throw RecursoIndisponivel.Erro("Suspender caixa");
    }

    public Caixa Retomar(int caixaId, string terminal, int usuarioId)
    {
        throw RecursoIndisponivel.Erro("Retomar caixa");
    }

    // Esperado por forma de pagamento: troco inicial em dinheiro + vendas, pedidos, recibos, recebimentos, baixas,
    // lançamentos e devoluções do caixa, menos os estornos no cartão.
    internal static IReadOnlyDictionary<FormaPagamento, decimal> EsperadoPorForma(AppDbContext db, Caixa c)
    {
        // Each branch of the union yields (forma, signed amount), and the outer query sums them
        // per forma. Every interpolated value, including the enum casts, goes to the server as a
        // parameter.
        int id = c.Id;

        // Sale payments linked to a pedido payment are skipped because pedido_pagamentos are
        // counted directly. Headers count only for sales without payment rows. Pedido refunds into
        // a vale troca are left out. A receipt counts in its own caixa unless reversed there,
        // since IS DISTINCT FROM keeps a null caixa_estorno_id. In a different reversing caixa it
        // is subtracted. Baixas take their sign from the título type, lancamentos are positive
        // only for Suprimento, and devolutions without payment rows are mapped to a forma through
        // the fixed CASE and subtracted.
        List<ValorForma> porForma = [.. db.Database.SqlQuery<ValorForma>($"""
            SELECT x.forma, sum(x.total) AS total FROM (
                SELECT p.forma, p.valor AS total
                  FROM venda_pagamentos p JOIN vendas v ON v.id = p.venda_id
                 WHERE v.caixa_id = {id} AND v.status = {(short)StatusVenda.Concluida} AND p.pedido_pagamento_id IS NULL
                UNION ALL
                SELECT v.forma_pagamento, v.total FROM vendas v
                 WHERE v.caixa_id = {id} AND v.status = {(short)StatusVenda.Concluida} AND NOT EXISTS (SELECT 1 FROM venda_pagamentos p WHERE p.venda_id = v.id)
                UNION ALL
                SELECT forma, valor FROM pedido_pagamentos WHERE caixa_id = {id}
                UNION ALL
                SELECT p.forma, -e.valor
                  FROM pedido_pagamento_estornos e JOIN pedido_pagamentos p ON p.id = e.pedido_pagamento_id
                 WHERE e.caixa_id = {id} AND e.vale_troca_id IS NULL
                UNION ALL
                SELECT f.forma, f.valor
                  FROM recibo_formas f JOIN recibos_caixa r ON r.id = f.recibo_caixa_id
                 WHERE r.caixa_id = {id} AND r.caixa_estorno_id IS DISTINCT FROM r.caixa_id
                UNION ALL
                SELECT f.forma, -f.valor
                  FROM recibo_formas f JOIN recibos_caixa r ON r.id = f.recibo_caixa_id
                 WHERE r.caixa_estorno_id = {id} AND r.caixa_id <> {id}
                UNION ALL
                SELECT forma, valor FROM recebimentos WHERE caixa_id = {id} AND recibo_id IS NULL AND devolucao_id IS NULL
                UNION ALL
                SELECT b.forma, CASE WHEN t.tipo = {(short)TipoTitulo.Receber} THEN b.valor ELSE -b.valor END
                  FROM baixas_titulo b JOIN titulos t ON t.id = b.titulo_id
                 WHERE b.caixa_id = {id} AND b.recibo_id IS NULL AND NOT b.estornada
                UNION ALL
                SELECT forma, CASE WHEN tipo = {(short)TipoLancamentoCaixa.Suprimento} THEN valor ELSE -valor END FROM lancamentos_caixa WHERE caixa_id = {id}
                UNION ALL
                SELECT p.forma, -p.valor
                  FROM devolucao_pagamentos p JOIN devolucoes d ON d.id = p.devolucao_id
                 WHERE d.caixa_id = {id}
                UNION ALL
                SELECT CASE d.reembolso WHEN 1 THEN 1 WHEN 2 THEN 6 WHEN 3 THEN 5 WHEN 5 THEN 7 WHEN 6 THEN 4 WHEN 7 THEN 11 ELSE 12 END::smallint, -d.valor
                  FROM devolucoes d
                 WHERE d.caixa_id = {id} AND d.reembolso IN (1, 2, 3, 5, 6, 7, 8)
                   AND NOT EXISTS (SELECT 1 FROM devolucao_pagamentos p WHERE p.devolucao_id = d.id)
            ) x GROUP BY x.forma
            """)];

        // Dinheiro is seeded with the opening amount, so it is present even when the caixa has no
        // movements. SortedDictionary keeps the keys in enum order.
        SortedDictionary<FormaPagamento, decimal> esperado = new()
        {
            [FormaPagamento.Dinheiro] = c.ValorAbertura
        };
        foreach (ValorForma linha in porForma)
            esperado[(FormaPagamento)linha.Forma] = esperado.GetValueOrDefault((FormaPagamento)linha.Forma) + linha.Total;

        foreach ((FormaPagamento forma, decimal valor) in EstornosDeCartaoAntigos(db, c.Id))
            esperado[forma] = esperado.GetValueOrDefault(forma) - valor;

        // Formas that net to zero are dropped, except Dinheiro. ToList takes the keys first
        // because removing entries while enumerating the dictionary would throw. Example: card
        // sales 80 and card refunds 80 leave 0, and Cartao is removed.
        foreach (FormaPagamento forma in esperado.Where(x => x.Value == 0 && x.Key != FormaPagamento.Dinheiro)
            .Select(x => x.Key).ToList())
            esperado.Remove(forma);

        return esperado;
    }

    // Estornos no cartão sem rateio de devolução feitos neste caixa: o que cabe no pagamento em cartão da venda sai
    // do cartão; o que passa dele sai do débito. Os estornos da mesma venda consomem a base em ordem de registro.
    private static List<(FormaPagamento forma, decimal valor)> EstornosDeCartaoAntigos(AppDbContext db, int caixaId)
    {
        var resultado = new List<(FormaPagamento forma, decimal valor)>();
        // Card refunds tied to a sale but without payment rows, across all caixas; the caixa
        // filter is applied separately below.
        var estornosCartao = db.Devolucoes.AsNoTracking()
            .Where(d => d.Reembolso == ReembolsoDevolucao.Cartao && d.VendaId != null && !d.Pagamentos.Any());

        // Only sales with at least one such refund in this caixa are considered; with none, the
        // query for refunds and bases is skipped.
        List<int> vendas = estornosCartao
            .Where(d => d.CaixaId == caixaId)
            .Select(d => d.VendaId!.Value)
            .Distinct()
            .ToList();
        if (vendas.Count == 0) return resultado;

        // All refunds of those sales are taken, from any caixa, in Id order. Refunds made in other
        // caixas still use up the card base before later ones.
        var estornos = estornosCartao
            .Where(d => vendas.Contains(d.VendaId!.Value))
            .OrderBy(d => d.Id)
            .Select(d => new { VendaId = d.VendaId!.Value, d.CaixaId, d.Valor })
            .ToList();

        // Base por linha de pagamento no cartão; o cabeçalho só vale em venda SEM rateio.
        var base_ = db.VendaPagamentos.AsNoTracking()
            .Where(p => vendas.Contains(p.VendaId) && p.Forma == FormaPagamento.Cartao)
            .GroupBy(p => p.VendaId)
            .Select(g => new { Key = g.Key, Total = g.Sum(p => p.Valor) })
            .ToDictionary(x => x.Key, x => x.Total);

        var semRateio = db.Vendas.AsNoTracking()
            .Where(v => vendas.Contains(v.Id) && v.FormaPagamento == FormaPagamento.Cartao && !v.Pagamentos.Any())
            .Select(v => new { v.Id, v.Total })
            .ToList();
        // For card sales with no payment rows, the header total becomes the base.
        foreach (var x in semRateio)
            base_[x.Id] = x.Total;

        foreach (var x in estornos)
        {
            // Example: base 100, refunds of 70 and then 50. The first is 70 on the card. The
            // second takes min(50, 30) = 30 on the card and the remaining 20 on debit.
            var noOriginal = Math.Min(x.Valor, base_.GetValueOrDefault(x.VendaId));
            if (noOriginal > 0) base_[x.VendaId] -= noOriginal;

            // Base is consumed for every refund, but only refunds made in this caixa are reported.
            if (x.CaixaId == caixaId)
            {
                if (noOriginal > 0)
                    resultado.Add((FormaPagamento.Cartao, noOriginal));
                if (x.Valor > noOriginal)
                    resultado.Add((FormaPagamento.Debito, x.Valor - noOriginal));
            }
        }

        return resultado;
    }

    internal static string Limitar(string s, int max)
    {
        // Length counts UTF-16 code units, so the cut may split a surrogate pair.
        if (s.Length <= max)
            return s;
        return s.Substring(0, max);
    }

    /// <summary>
    /// Row shape for SqlQuery; the properties bind to the forma and total columns by name, and
    /// Forma is short to match the smallint column.
    /// </summary>
    private sealed class ValorForma
    {
        public short Forma { get; init; }
        public decimal Total { get; init; }
    }
}
