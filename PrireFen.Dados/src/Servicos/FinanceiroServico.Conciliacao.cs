/*
 * Matches the lines of an already parsed bank statement against a financial account's unreconciled
 * movements, records the user's decisions, and turns a purchase invoice into stock entries plus
 * payable titles. PrepararConciliacao only reads: it sorts each statement line into already
 * imported, before the opening-balance date, matched to an existing movement, or new with a
 * suggested plan. ConfirmarConciliacao takes the confirmed lines and locks the account and the
 * chosen movements with FOR UPDATE inside one transaction. It re-checks the same rules, marks
 * matches reconciled or creates movements, then audits and commits. EntradaNotaComContas applies
 * the stock entry and creates the titles in one transaction, so both land or neither does.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos
{
    public partial class FinanceiroServico
    {
        //  EXTRATO JÁ ANALISADO
        public List<ItemConciliacao> PrepararConciliacao(int contaId, ExtratoOfx extrato)
        {
            // The account is read first, and an unknown id throws a business error before the
            // statement is looked at.
            using var b = Banco.Criar();
            var conta = b.ContasFinanceiras.AsNoTracking().FirstOrDefault(c => c.Id == contaId)
                        ?? throw new RegraNegocioException("Escolha a conta financeira.");

            List<TransacaoOfx> trans = extrato.Transacoes;
            // An empty statement returns early, which also keeps Min and Max below from throwing
            // on an empty sequence.
            if (trans.Count == 0) return new List<ItemConciliacao>();

            PlanosNeutros neutros = LerNeutros(b);
            // These are the FITIDs already stored as IdExtrato on movements of this same account,
            // and lines carrying them are reported as already imported.
            List<string> fitids = trans.Select(t => t.Fitid).Distinct().ToList();
            var jaNoBanco = b.MovimentosFinanceiros.AsNoTracking()
                .Where(m => m.ContaFinanceiraId == contaId && m.IdExtrato != null && fitids.Contains(m.IdExtrato!))
                .Select(m => m.IdExtrato!).ToHashSet();

            // The window is widened by three days on each side to match the dif <= 3 tolerance
            // below. For example, lines dated the 10th to the 20th load pending movements dated
            // the 7th to the 23rd, never earlier than DataSaldoInicial.
            DateOnly min = trans.Min(t => t.Data).AddDays(-3);
            DateOnly max = trans.Max(t => t.Data).AddDays(3);

            var pendentes = b.MovimentosFinanceiros.AsNoTracking()
                .Where(m => m.ContaFinanceiraId == contaId && !m.Conciliado
                            && m.Data >= min && m.Data <= max && m.Data >= conta.DataSaldoInicial)
                .Select(m => new { m.Id, m.Data, m.Tipo, m.Valor, m.Descricao })
                .ToList();

            // Only the first occurrence of each FITID that is not stored yet and not before the
            // opening date can be matched. Because novasSelecionadas.Add returns false on repeats,
            // a FITID duplicated in the file is matched once.
            var novasSelecionadas = new HashSet<string>();
            var indiceNovas = new List<int>();
            for (int i = 0; i < trans.Count; i++)
                if (!jaNoBanco.Contains(trans[i].Fitid) && trans[i].Data >= conta.DataSaldoInicial
                    && novasSelecionadas.Add(trans[i].Fitid))
                    indiceNovas.Add(i);

            // This cross-joins eligible lines with pending movements of the same type and absolute
            // value that are at most 3 days apart. It orders by distance, then line date, then
            // movement id, so the greedy pass below picks the closest pairs in a repeatable order.
            var casamentos = (from i in indiceNovas
                              from c in pendentes
                              where c.Tipo == trans[i].TipoMovimento && c.Valor == trans[i].ValorAbsoluto
                              let dif = Math.Abs(c.Data.DayNumber - trans[i].Data.DayNumber)
                              where dif <= 3
                              orderby dif, trans[i].Data, c.Id
                              select new { i, dif, c.Id, c.Data, c.Descricao })
                             .ToList();

            var usadoLinha = new Dictionary<int, (int MovId, DateOnly MovData, string MovDesc)>();
            var usadoMovimento = new HashSet<int>();
            // This is a greedy one-to-one assignment in which the first pair wins and each line
            // and movement is used at most once. For example, take debit lines of 100.00 dated the
            // 5th and the 6th and one movement dated the 6th: the 6th's line has dif 0 and gets
            // the movement, so the 5th's line becomes new.
            foreach (var x in casamentos)
            {
                if (usadoLinha.ContainsKey(x.i) || usadoMovimento.Contains(x.Id)) continue;
                usadoLinha[x.i] = (x.Id, x.Data, x.Descricao);
                usadoMovimento.Add(x.Id);
            }

            var itens = new List<ItemConciliacao>(trans.Count);
            var fitidsVistos = new HashSet<string>();
            // The second pass keeps the original order and uses the same checks as the eligibility
            // loop, so index i lines up with the keys of usadoLinha. fitidsVistos makes repeated
            // FITIDs show as already imported.
            for (int i = 0; i < trans.Count; i++)
            {
                TransacaoOfx t = trans[i];

                if (jaNoBanco.Contains(t.Fitid) || !fitidsVistos.Add(t.Fitid))
                { itens.Add(new ItemConciliacao { Transacao = t, Situacao = SituacaoConciliacao.JaImportado }); continue; }

                if (t.Data < conta.DataSaldoInicial)
                { itens.Add(new ItemConciliacao { Transacao = t, Situacao = SituacaoConciliacao.AnteriorAoSaldoInicial }); continue; }

                if (usadoLinha.TryGetValue(i, out var par))
                {
                    itens.Add(new ItemConciliacao
                    {
                        Transacao = t,
                        Situacao = SituacaoConciliacao.Correspondencia,
                        MovimentoId = par.MovId,
                        MovimentoData = par.MovData,
                        MovimentoDescricao = par.MovDesc
                    });
                    continue;
                }

                // Lines left without a match become new, with a plan suggestion from
                // SugerirPlanoNeutro that uses the neutral plans read earlier.
                itens.Add(new ItemConciliacao
                {
                    Transacao = t,
                    Situacao = SituacaoConciliacao.Nova,
                    PlanoSugeridoId = SugerirPlanoNeutro(t, neutros)
                });
            }

            // OrderBy is stable, so lines with the same date keep their file order.
            return itens.OrderBy(r => r.Transacao.Data).ToList();
        }

        //  GRAVAR TUDO
        public ResultadoConciliacao ConfirmarConciliacao(int contaId, IReadOnlyList<ConfirmacaoOfx> itens, int usuarioId)
        {
            if (itens.Count == 0)
                throw new RegraNegocioException("Selecione ao menos uma linha do extrato.");

            using var b = Banco.Criar();
            // The transaction opens before the permission check and the locks, so the FOR UPDATE
            // rows stay locked until Commit. An exception anywhere disposes it without committing.
            using var tx = b.Database.BeginTransaction();
            ExigirGestao(b, usuarioId);

            // Locking the account row makes a second confirmation on the same account wait here
            // until the first commits. The jaNoBanco read that follows therefore sees the FITIDs
            // that run stored.
            var conta = b.ContasFinanceiras.FromSqlInterpolated($"SELECT * FROM contas_financeiras WHERE id = {contaId} FOR UPDATE").SingleOrDefault()
                        ?? throw new RegraNegocioException("Conta financeira não encontrada.");
            if (!conta.Ativo) throw new RegraNegocioException($"A conta \"{conta.Nome}\" está inativa.");

            List<string> fitids = itens.Select(i => i.Transacao.Fitid).Distinct().ToList();
            var jaNoBanco = b.MovimentosFinanceiros.AsNoTracking()
                .Where(m => m.ContaFinanceiraId == contaId && m.IdExtrato != null && fitids.Contains(m.IdExtrato!))
                .Select(m => m.IdExtrato!).ToHashSet();

            // Movement ids are sorted and locked in id order, so concurrent runs request the locks
            // in the same order. An empty list skips the query.
            int[] idsMov = itens.Where(i => i.MovimentoId != null)
                                .Select(i => i.MovimentoId!.Value).Distinct().OrderBy(x => x).ToArray();
            var movs = idsMov.Length == 0
                ? new Dictionary<int, MovimentoFinanceiro>()
                : b.MovimentosFinanceiros.FromSqlInterpolated($"SELECT * FROM movimentos_financeiros WHERE id = ANY({idsMov}) ORDER BY id FOR UPDATE").ToDictionary(m => m.Id);

            var planos = b.PlanoContas.AsNoTracking().ToDictionary(p => p.Id);

            PlanosNeutros neutros = LerNeutros(b);
            int conciliados = 0, criados = 0, ignorados = 0;
            DateTime agora = DateTime.UtcNow;
            var movsConsumidos = new HashSet<int>();
            foreach (var conf in itens)
            {
                TransacaoOfx t = conf.Transacao;

                // Zero-valued lines, FITIDs already stored (including ones added earlier in this
                // loop) and lines before the opening date are counted as ignored rather than
                // raised as errors.
                if (t.Valor == 0m || jaNoBanco.Contains(t.Fitid) || t.Data < conta.DataSaldoInicial)
                { ignorados++; continue; }

                if (conf.MovimentoId is int movId)
                {
                    // The locked movement is checked again. It must exist, belong to this account,
                    // still be unreconciled, not be before the opening date, have the same
                    // absolute value and type, and not be taken by another line in this batch; any
                    // failure only counts as ignored.
                    if (!movs.TryGetValue(movId, out var mov)
                        || mov.ContaFinanceiraId != contaId || mov.Conciliado
                        || mov.Data < conta.DataSaldoInicial
                        || mov.Valor != t.ValorAbsoluto || mov.Tipo != t.TipoMovimento
                        || !movsConsumidos.Add(movId))
                    { ignorados++; continue; }

                    // The rows from FromSqlInterpolated are tracked, so these field changes are
                    // written by SaveChanges.
                    mov.Conciliado = true;
                    mov.ConciliadoEm = agora;
                    mov.IdExtrato = t.Fitid;
                    mov.AtualizadoEm = agora;
                    conciliados++;
                    // Recording the FITID stops a later line with the same FITID in this batch
                    // from being applied again.
                    jaNoBanco.Add(t.Fitid); 
                    continue;
                }

                // An unknown or inactive plan throws and aborts the whole batch. A non-neutral
                // plan must match the line's sign: a positive value expects revenue and a negative
                // one expects expense, so a -50.00 line with a revenue plan throws.
                if (conf.PlanoContaId is int planoId)
                {
                    if (!planos.TryGetValue(planoId, out var plano))
                        throw new RegraNegocioException("Conta do plano de contas não encontrada.");

                    NaturezaConta natEsperada = t.Valor > 0 ? NaturezaConta.Receita : NaturezaConta.Despesa;
                    if (!plano.Ativo)
                        throw new RegraNegocioException($"A conta \"{plano}\" do plano de contas está inativa.");
                    if (!neutros.Contem(planoId) && plano.Natureza != natEsperada)
                        throw new RegraNegocioException($"\"{plano}\" é conta de {FinanceiroTextos.Natureza(plano.Natureza).ToLowerInvariant()}, mas a linha \"{t.Memo}\" é um {(t.Valor > 0 ? "crédito" : "débito")}.");
                }

                // The new movement is created already reconciled. Its description is cut to 200 by
                // Limpo, falling back to a fixed text when Limpo yields null.
                b.MovimentosFinanceiros.Add(new MovimentoFinanceiro
                {
                    ContaFinanceiraId = contaId,
                    Data = t.Data,
                    Tipo = t.TipoMovimento,
                    Valor = t.ValorAbsoluto,
                    Descricao = Limpo(t.Memo, 200) ?? "Lançamento do extrato",
                    PlanoContaId = conf.PlanoContaId,
                    Conciliado = true,
                    ConciliadoEm = agora,
                    IdExtrato = t.Fitid,
                    UsuarioId = usuarioId
                });
                criados++;
                jaNoBanco.Add(t.Fitid);
            }

            Auditoria.Registrar(b, usuarioId, "Conciliação bancária",
                $"{conta.Nome} · {conciliados} conciliado(s) · {criados} lançamento(s) criado(s) do extrato · {ignorados} ignorado(s)");

            b.SaveChanges();
            tx.Commit();
            // Each item adds to exactly one counter or throws, so the three returned counts add up
            // to itens.Count.
            return new ResultadoConciliacao(conciliados, criados, ignorados);
        }
        /// <summary>
        /// For example, documento " 123 " with a blank fornecedor gives "Compra de mercadorias · NF
        /// 123", which Limpo then limits to 150 characters.
        /// </summary>
        public static string DescricaoContaNota(string? documento, string? fornecedor) =>
            Limpo("Compra de mercadorias" +
                  (string.IsNullOrWhiteSpace(documento) ? "" : $" · NF {documento!.Trim()}") +
                  (string.IsNullOrWhiteSpace(fornecedor) ? "" : $" · {fornecedor!.Trim()}"), 150)!;

        /// <summary>
        /// Builds a payable title from the invoice's installment data, with today's local date as
        /// emission and a fixed origin label.
        /// </summary>
        public static NovoTituloDados TituloDaNota(int? fornecedorId, string? fornecedorNome, string? documento,
                                                    ContasDaNota c) => new()
                                                    {
                                                        Tipo = TipoTitulo.Pagar,
                                                        Descricao = DescricaoContaNota(documento, fornecedorNome),
                                                        Documento = documento,
                                                        FornecedorId = fornecedorId,
                                                        PlanoContaId = c.PlanoContaId,
                                                        CentroCustoId = c.CentroCustoId,
                                                        Emissao = DateOnly.FromDateTime(DateTime.Today),
                                                        ValorTotal = c.ValorTotal,
                                                        Parcelas = c.Parcelas,
                                                        PrimeiroVencimento = c.PrimeiroVencimento,
                                                        IntervaloDias = c.IntervaloDias,
                                                        Origem = "Entrada de nota"
                                                    };
        /// <summary>
        /// Entrada da nota no estoque e as contas a pagar dela, numa só transação: ou a nota entra
        /// com os títulos, ou nada entra. Devolve os títulos lançados (um por parcela).
        /// </summary>
        public List<Titulo> EntradaNotaComContas(int? fornecedorId, string? documento, IReadOnlyList<ItemEntradaNota> itens,
                                                 ContasDaNota contas, int usuarioId)
        {
            if (itens.Count == 0) throw new RegraNegocioException("Adicione ao menos um item.");
            // Parcelas conferidas antes de abrir o banco.
            CalcularParcelas(contas.ValorTotal, contas.Parcelas, contas.PrimeiroVencimento, contas.IntervaloDias);

            // Empty items and invalid installments are rejected above, before the connection
            // opens. CalcularParcelas is called there only for its checks, and its result is
            // discarded.
            using var b = Banco.Criar();
            using var tx = b.Database.BeginTransaction();
            ExigirGestao(b, usuarioId);
            // The stock entry and the titles share context b and the transaction. The title and
            // the audit text use the supplier and document returned by AplicarEntradaNota, not the
            // raw arguments.
            var (fornecedor, doc) = EstoqueServico.AplicarEntradaNota(b, fornecedorId, documento, itens, usuarioId);
            var titulos = CriarTitulos(b, TituloDaNota(fornecedor?.Id, fornecedor?.Nome, doc, contas), usuarioId);
            Auditoria.Registrar(b, usuarioId, "Entrada por nota",
                $"{doc ?? "(sem número)"} · {fornecedor?.Nome ?? "sem fornecedor"} · {itens.Count} item(ns) · " +
                $"{titulos.Count} conta(s) a pagar de {contas.ValorTotal:N2}", "Desktop");
            // A single SaveChanges followed by Commit means that any exception before this point
            // leaves neither the stock entry nor the titles in place.
            b.SaveChanges();
            tx.Commit();
            return titulos;
        }

        //  CONFERÊNCIA DAS CONTAS
        public int? PlanoCompraMercadorias()
        {
            // Returns the id of the active plan whose code is CodigoCompraMercadorias, or null
            // when there is none, through the nullable projection.
            using var b = Banco.Criar();
            return b.PlanoContas.AsNoTracking()
                    .Where(p => p.Codigo == CodigoCompraMercadorias && p.Ativo)
                    .Select(p => (int?)p.Id).FirstOrDefault();
        }

    }
}
