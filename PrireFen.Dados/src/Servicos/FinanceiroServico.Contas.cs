using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Financeiro — fluxo de caixa: contas financeiras, movimentos (entradas/saídas manuais), extrato com saldo corrente e
/// transferência atômica entre contas. Valores em decimal; datas como DateOnly.
/// </summary>
public partial class FinanceiroServico
{
    public ContaFinanceira SalvarConta(ContaFinanceira dados, int usuarioId)
    {
        var nome = Limpo(dados.Nome, 80) ?? throw new RegraNegocioException("Informe o nome da conta.");
        // C# não valida o valor de enum vindo de int — sem isto entrava enum inválido no banco (só seria enxergado na leitura)
        if (!Enum.IsDefined(dados.Tipo)) throw new RegraNegocioException("Tipo de conta inválido.");
        if (dados.Agencia?.Trim().Length > 10) throw new RegraNegocioException("A agência pode ter no máximo 10 caracteres.");
        if (dados.Numero?.Trim().Length > 20) throw new RegraNegocioException("O número da conta pode ter no máximo 20 caracteres.");

        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        // The name comparison ignores case. Excluding the account's own Id lets an edit keep its
        // current name.
        if (db.ContasFinanceiras.Any(c => c.Nome.ToLower() == nome.ToLower() && c.Id != dados.Id))
            throw new RegraNegocioException($"Já existe a conta \"{nome}\".");

        var c = dados.Id == 0 ? new ContaFinanceira() : db.ContasFinanceiras.Find(dados.Id) ?? throw new RegraNegocioException("Conta não encontrada.");
        // An unset date (default) means the opening balance starts today.
        var novaData = dados.DataSaldoInicial == default ? Hoje : dados.DataSaldoInicial;

        // Remarcar o saldo inicial para depois de lançamentos já feitos deixaria o intervalo [data antiga, data nova)
        // fora do saldo — recusa.
        if (dados.Id != 0 && novaData > c.DataSaldoInicial)
        {
            // Only moving the date later is checked. Moving it earlier only brings more entries
            // into the balance.
            var contados = db.MovimentosFinanceiros.AsNoTracking()
                .Where(m => m.ContaFinanceiraId == c.Id && m.Data >= c.DataSaldoInicial && m.Data < novaData);
            // Grouping on a constant returns the count and the earliest date in one query. With no
            // rows the result is null, so there is no conflict.
            var conflito = contados.GroupBy(_ => 1).Select(g => new { Qtd = g.Count(), Primeiro = g.Min(m => m.Data) }).FirstOrDefault();
            if (conflito != null)
                throw new RegraNegocioException($"A conta tem {conflito.Qtd} lançamento(s) antes de {novaData:dd/MM/yyyy} (o primeiro em {conflito.Primeiro:dd/MM/yyyy}). " +
                                                $"Com essa data eles deixariam de contar no saldo. Use uma data até {conflito.Primeiro:dd/MM/yyyy} ou exclua esses lançamentos antes.");
        }

        // The change list must be built before the assignments below, because they overwrite the
        // old values it compares against.
        var mudanca = dados.Id == 0 ? null : Auditoria.Mudancas(
            ("Nome", c.Nome, nome), ("Tipo", c.Tipo, dados.Tipo), ("Banco", c.Banco, Limpo(dados.Banco, 60)),
            ("Agência", c.Agencia, Limpo(dados.Agencia, 10)), ("Número", c.Numero, Limpo(dados.Numero, 20)),
            ("Saldo inicial", c.SaldoInicial, R2(dados.SaldoInicial)), ("Data do saldo", c.DataSaldoInicial, novaData), ("Ativa", c.Ativo, dados.Ativo));
        c.Nome = nome; c.Tipo = dados.Tipo; c.Banco = Limpo(dados.Banco, 60); c.Agencia = Limpo(dados.Agencia, 10);
        c.Numero = Limpo(dados.Numero, 20); c.SaldoInicial = R2(dados.SaldoInicial); c.DataSaldoInicial = novaData; c.Ativo = dados.Ativo;
        if (dados.Id == 0) { db.ContasFinanceiras.Add(c); Auditoria.Registrar(db, usuarioId, "Conta financeira criada", $"{nome} · {FinanceiroTextos.TipoConta(c.Tipo)} · saldo inicial {c.SaldoInicial:N2} em {c.DataSaldoInicial:dd/MM/yyyy}", origem: "Desktop"); }
        else
        {
            c.AtualizadoEm = DateTime.UtcNow;
            // Only an edit that actually changes a field is audited. The update time is still
            // written either way.
            if (!string.IsNullOrEmpty(mudanca)) Auditoria.Registrar(db, usuarioId, "Conta financeira alterada", $"{nome} — {mudanca}", origem: "Desktop");
        }

        // Another save can insert the same name between the check above and this save. The
        // database's unique violation is turned into the same business message.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        { throw new RegraNegocioException($"Já existe a conta \"{nome}\"."); }
        return c;
    }

    /// <summary>Excluir conta: sem movimentos nem pagamentos de título vinculados -> exclui;
    /// com, inativa (o histórico do extrato é mantido).</summary>
    public string ExcluirConta(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        var c = db.ContasFinanceiras.Find(id) ?? throw new RegraNegocioException("Conta não encontrada.");
        // Payments of titles also reference the account. Either kind of link turns the deletion
        // into deactivation, so statement history still has its account.
        if (db.MovimentosFinanceiros.Any(m => m.ContaFinanceiraId == id) || db.BaixasTitulo.Any(b => b.ContaFinanceiraId == id))
        {
            c.Ativo = false; c.AtualizadoEm = DateTime.UtcNow;
            Auditoria.Registrar(db, usuarioId, "Conta financeira inativada", c.Nome, origem: "Desktop");
            db.SaveChanges();
            return $"A conta \"{c.Nome}\" tem movimentos e foi inativada (o histórico é mantido).";
        }
        db.ContasFinanceiras.Remove(c);
        Auditoria.Registrar(db, usuarioId, "Conta financeira excluída", c.Nome, origem: "Desktop");
        db.SaveChanges();
        return $"Conta \"{c.Nome}\" excluída.";
    }

    /// <summary>Extrato de um período: saldo anterior a <paramref name="de"/>, cada
    /// lançamento com saldo corrente e totais de entradas/saídas.</summary>
    public ExtratoConta Extrato(int contaId, DateOnly de, DateOnly ate)
    {
        // A reversed range is swapped rather than refused, so the period is always de ≤ ate.
        if (ate < de) (de, ate) = (ate, de);
        using var db = Banco.Criar();
        var c = db.ContasFinanceiras.AsNoTracking().FirstOrDefault(x => x.Id == contaId) ?? throw new RegraNegocioException("Conta financeira não encontrada.");
        var saldoAnterior = SaldoAte(db, contaId, de);
        var itens = db.MovimentosFinanceiros.AsNoTracking().Where(m => m.ContaFinanceiraId == contaId && m.Data >= de && m.Data <= ate)
            .OrderBy(m => m.Data).ThenBy(m => m.Id)
            .Select(m => new LinhaExtrato
            {
                Id = m.Id, Data = m.Data, Descricao = m.Descricao, Tipo = m.Tipo, Valor = m.Valor,
                Plano = m.PlanoConta != null ? m.PlanoConta.Codigo + " " + m.PlanoConta.Nome : null,
                Conciliado = m.Conciliado, IdExtrato = m.IdExtrato, Transferencia = m.Transferencia, BaixaTituloId = m.BaixaTituloId
            }).ToList();
        // Example: previous balance 100, an entry of 50 and an exit of 30 give running balances
        // 150 and 120. The closing balance is 100 + 50 − 30 = 120.
        var saldo = saldoAnterior;
        foreach (var l in itens)
        {
            // Entries dated before the opening-balance date keep the running balance unchanged.
            // Their Saldo shows the value carried from the line before.
            l.AntesDoSaldoInicial = l.Data < c.DataSaldoInicial;
            if (!l.AntesDoSaldoInicial) saldo += l.Tipo == TipoMovimentoFinanceiro.Entrada ? l.Valor : -l.Valor;
            l.Saldo = saldo;
        }
        // lançamentos com data < DataSaldoInicial ficam listados, fora do saldo corrente e dos totais do período
        // (Saldo = anterior + Entradas − Saídas)
        var linhas = itens.Where(l => !l.AntesDoSaldoInicial).ToList();
        var entradas = linhas.Where(l => l.Tipo == TipoMovimentoFinanceiro.Entrada).Sum(l => l.Valor);
        var saidas = linhas.Where(l => l.Tipo == TipoMovimentoFinanceiro.Saida).Sum(l => l.Valor);
        // With no lines before the opening date, the closing balance equals the last running
        // Saldo.
        return new ExtratoConta(c, de, ate, saldoAnterior, itens, entradas, saidas, R2(saldoAnterior + entradas - saidas));
    }

    /// <summary>Lançamento manual de entrada/saída. Classificação obrigatória pelo plano de contas, validada conforme
    /// a ponta (Receita/Entrada ou Despesa/Saída) e os planos neutros.</summary>
    public MovimentoFinanceiro LancarAvulso(LancamentoDados d, int usuarioId)
    {
        // The zero check uses the rounded value, so an amount that rounds to zero is refused.
        var valor = R2(d.Valor);
        if (valor <= 0) throw new RegraNegocioException("Informe um valor maior que zero.");
        if (!Enum.IsDefined(d.Tipo)) throw new RegraNegocioException("Informe se é receita ou despesa.");
        var descricao = Limpo(d.Descricao, 200) ?? throw new RegraNegocioException("Informe a descrição.");
        if (d.PlanoContaId == null) throw new RegraNegocioException("Escolha a conta do plano de contas (classificação para a DRE).");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        var conta = ContaAtiva(db, d.ContaFinanceiraId);
        ExigirAposSaldoInicial(conta, d.Data);
        // lançamento manual: o tipo define a ponta — receita/entrada ou despesa/saída
        var tipoEsperado = d.Tipo == TipoMovimentoFinanceiro.Entrada ? TipoTitulo.Receber : TipoTitulo.Pagar;
        // A plan marked as neutral is validated with the neutral flag, which relaxes the match
        // between the type and Receita/Despesa.
        ValidarClassificacao(db, tipoEsperado, d.PlanoContaId, d.CentroCustoId, LerNeutros(db).Contem(d.PlanoContaId));
        var movimento = new MovimentoFinanceiro { ContaFinanceiraId = conta.Id, Data = d.Data, Tipo = d.Tipo, Valor = valor, Descricao = descricao, PlanoContaId = d.PlanoContaId, CentroCustoId = d.CentroCustoId, UsuarioId = usuarioId };
        db.MovimentosFinanceiros.Add(movimento);
        Auditoria.Registrar(db, usuarioId, d.Tipo == TipoMovimentoFinanceiro.Entrada ? "Receita lançada" : "Despesa lançada", $"{conta.Nome} · {d.Data:dd/MM/yyyy} · {valor:N2} · {descricao}", origem: "Desktop");
        db.SaveChanges(); tx.Commit(); return movimento;
    }

    private static ContaFinanceira ContaAtiva(AppDbContext db, int contaId)
    {
        var c = db.ContasFinanceiras.AsNoTracking().FirstOrDefault(x => x.Id == contaId) ?? throw new RegraNegocioException("Escolha a conta financeira.");
        if (!c.Ativo) throw new RegraNegocioException($"A conta \"{c.Nome}\" está inativa.");
        return c;
    }

    /// <summary>Transferência atômica entre duas contas da empresa: dois movimentos (Saída na origem, Entrada no destino)
    /// ligados pelo mesmo Guid.</summary>
    public Guid Transferir(int origemId, int destinoId, DateOnly data, decimal valor, string? descricao, int usuarioId)
    {
        // The zero check uses the rounded value, so an amount that rounds to zero is refused.
        valor = R2(valor);
        if (valor <= 0) throw new RegraNegocioException("Informe um valor maior que zero.");
        // This is checked before opening the database, because moving money to the same account
        // would create two entries that cancel out.
        if (origemId == destinoId) throw new RegraNegocioException("Escolha contas de origem e destino diferentes.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        var origem = ContaAtiva(db, origemId);
        var destino = ContaAtiva(db, destinoId);
        // The same date must be valid for both accounts, since both legs share it.
        ExigirAposSaldoInicial(origem, data);
        ExigirAposSaldoInicial(destino, data);
        // This shared Guid is how deleting one leg finds and removes the other.
        var grupo = Guid.NewGuid();
        var complemento = Limpo(descricao, 120);
        // The composed description is limited to 200 characters, the same limit as manual entries.
        db.MovimentosFinanceiros.Add(new MovimentoFinanceiro { ContaFinanceiraId = origem.Id, Data = data, Tipo = TipoMovimentoFinanceiro.Saida, Valor = valor, Descricao = Limpo("Transferência para " + destino.Nome + (complemento == null ? "" : " · " + complemento), 200), Transferencia = grupo, UsuarioId = usuarioId });
        db.MovimentosFinanceiros.Add(new MovimentoFinanceiro { ContaFinanceiraId = destino.Id, Data = data, Tipo = TipoMovimentoFinanceiro.Entrada, Valor = valor, Descricao = Limpo("Transferência de " + origem.Nome + (complemento == null ? "" : " · " + complemento), 200), Transferencia = grupo, UsuarioId = usuarioId });
        Auditoria.Registrar(db, usuarioId, "Transferência entre contas", $"{origem.Nome} → {destino.Nome} · {data:dd/MM/yyyy} · {valor:N2}" + (complemento == null ? "" : " · " + complemento), origem: "Desktop");
        // Both legs and the audit record are saved in one transaction, so they are stored together
        // or not at all.
        db.SaveChanges(); tx.Commit(); return grupo;
    }

    /// <summary>Exclui o lançamento; transferência: exclui as duas pontas. Travas: baixa de título (estorna na origem, no
    /// módulo do título) e movimento já conciliado.</summary>
    public void ExcluirMovimento(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        // FOR UPDATE: sem o lock, desconciliar/editar entre o ler e o remover deixaria o lançamento fora do lote
        var mov = db.MovimentosFinanceiros.FromSqlInterpolated($"SELECT * FROM movimentos_financeiros WHERE id = {id} FOR UPDATE").SingleOrDefault() ?? throw new RegraNegocioException("Lançamento não encontrado.");
        if (mov.BaixaTituloId != null) throw new RegraNegocioException("Este lançamento é a baixa de um título. Para desfazer, estorne a baixa no título (contas a pagar/receber).");
        // Every leg of the transfer is locked, not just the row read first, so the conciliation
        // check below stays true until commit. Ordering by id means both legs are always locked in
        // the same order.
        var pontas = mov.Transferencia == null ? new List<MovimentoFinanceiro> { mov } : db.MovimentosFinanceiros.FromSqlInterpolated($"SELECT * FROM movimentos_financeiros WHERE transferencia = {mov.Transferencia.Value} ORDER BY id FOR UPDATE").ToList();
        // One conciliated leg blocks the whole transfer, so both legs are always removed together
        // or not at all.
        if (pontas.Any(x => x.Conciliado)) throw new RegraNegocioException("Lançamento já conciliado com o extrato do banco. Desfaça a conciliação antes de excluir.");
        db.MovimentosFinanceiros.RemoveRange(pontas);
        Auditoria.Registrar(db, usuarioId, mov.Transferencia == null ? "Lançamento financeiro excluído" : "Transferência excluída", string.Join(" | ", pontas.Select(x => $"conta {x.ContaFinanceiraId} · {x.Data:dd/MM/yyyy} · {(x.Tipo == TipoMovimentoFinanceiro.Entrada ? "+" : "−")}{x.Valor:N2} · {x.Descricao}")), origem: "Desktop");
        db.SaveChanges(); tx.Commit();
    }

    /// <summary>Reconciliação manual: marca/desmarca um lançamento após conferir o extrato do banco.</summary>
    public void DefinirConciliado(int movimentoId, bool conciliado, int usuarioId)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        // FOR UPDATE: sem o lock, a desconciliação de um extrato rodando entre o ler e o salvar seria ressuscitada por este save
        var mov = db.MovimentosFinanceiros.FromSqlInterpolated($"SELECT * FROM movimentos_financeiros WHERE id = {movimentoId} FOR UPDATE").SingleOrDefault() ?? throw new RegraNegocioException("Lançamento não encontrado.");
        // Committing here ends the transaction and releases the row lock without writing anything.
        if (mov.Conciliado == conciliado) { tx.Commit(); return; }          // já no estado pedido — sem gravar
        // The FITID is kept before being cleared so the audit record still shows which bank line
        // was undone.
        var fitidAntigo = mov.IdExtrato;
        mov.Conciliado = conciliado; mov.ConciliadoEm = conciliado ? DateTime.UtcNow : null;
        if (!conciliado) mov.IdExtrato = null;                             // desconciliar limpa o FITID
        mov.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, conciliado ? "Lançamento conciliado manualmente" : "Conciliação desfeita", $"Movimento {mov.Id} · {mov.Data:dd/MM/yyyy} · {mov.Valor:N2} · {mov.Descricao}" + (fitidAntigo == null ? "" : " · FITID " + fitidAntigo), origem: "Desktop");
        db.SaveChanges(); tx.Commit();
    }

    /// <summary>Plano de contas ordenado pelo código, só os ativos salvo pedido em contrário.</summary>
    public List<PlanoConta> ListarPlanos(bool incluirInativos = false)
    {
        using var db = Banco.Criar();
        // With incluirInativos true, the Ativo filter is skipped and every plan is returned.
        return db.PlanoContas.AsNoTracking().Where(p => incluirInativos || p.Ativo).OrderBy(p => p.Codigo).ToList();
    }
}
