/*
 * Manages payable and receivable titles through their whole life: creating them as one or more
 * installments, editing pending ones, cancelling them, recording payments and reversing those
 * payments. Editing, cancelling, paying and reversing each open a context, require management
 * rights through ExigirGestao, and lock the affected rows with SELECT ... FOR UPDATE inside a
 * transaction before reading status or paid amounts. They then change the title, recompute its
 * status from the amounts with StatusPorValores, write an audit entry, save and commit. Payments
 * and their reversals also add cash movements tied to the payment record. The preview method
 * Validar and creation call the same validation helpers, so both apply the same rules.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Serviço do financeiro: classificação (plano de contas + centro de custo), títulos a pagar/receber
/// e baixas (parciais ou totais). Tudo dentro de transação com bloqueio de linha na baixa,
/// registrando o movimento (caixa) e deixando auditoria.
/// </summary>
public partial class FinanceiroServico
{
    /// <summary>Quem pagou/recebeu (texto fixo no título). Pessoa do cadastro vence o texto livre.</summary>
    private static string ValidarPessoa(AppDbContext db, TipoTitulo tipo, int? fornecedorId, int? clienteId, string? pessoaNome)
    {
        // A supplier id takes precedence over a client id, and either one takes precedence over
        // the free-text name. An id with no matching record throws; it does not fall back to the
        // text.
        if (fornecedorId is int fid)
        {
            return db.Fornecedores.AsNoTracking().Where(f => f.Id == fid).Select(f => f.Nome).FirstOrDefault()
                   ?? throw new RegraNegocioException("Fornecedor não encontrado.");
        }
        if (clienteId is int cid)
        {
            return db.Clientes.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Nome).FirstOrDefault()
                   ?? throw new RegraNegocioException("Cliente não encontrado.");
        }
        // With no id, the free-text name goes through Limpo with the same 100-character limit used
        // when storing PessoaNome.
        return Limpo(pessoaNome, 100);
    }

    /// <summary>
    /// A null plan or cost-center id skips that check. qualquerNatureza skips only the
    /// expense/revenue match; inactive accounts are still rejected.
    /// </summary>
    private static void ValidarClassificacao(AppDbContext db, TipoTitulo tipo, int? planoId, int? centroId,
        bool qualquerNatureza = false)
    {
        if (planoId is int pid)
        {
            var c = db.PlanoContas.AsNoTracking().FirstOrDefault(p => p.Id == pid)
                    ?? throw new RegraNegocioException("Conta do plano de contas não encontrada.");
            if (!c.Ativo) throw new RegraNegocioException($"A conta \"{c}\" está inativa.");
            // A Pagar title requires a Despesa account and a Receber title requires a Receita
            // account. For example, a revenue account on a payable title fails with the first
            // message.
            var natureza = tipo == TipoTitulo.Pagar ? NaturezaConta.Despesa : NaturezaConta.Receita;
            if (!qualquerNatureza && c.Natureza != natureza)
                throw new RegraNegocioException(tipo == TipoTitulo.Pagar
                    ? $"\"{c}\" é uma conta de receita. Para contas a pagar, escolha uma conta de despesa."
                    : $"\"{c}\" é uma conta de despesa. Para contas a receber, escolha uma conta de receita.");
        }
        if (centroId is int cid)
        {
            var c = db.CentrosCusto.AsNoTracking().FirstOrDefault(x => x.Id == cid)
                    ?? throw new RegraNegocioException("Centro de custo não encontrado.");
            if (!c.Ativo) throw new RegraNegocioException($"O centro de custo \"{c.Nome}\" está inativo.");
        }
    }

    /// <summary>
    /// The row lock lasts only while the caller's transaction is open. Call this after
    /// BeginTransaction so that no other transaction can change the title before Commit.
    /// </summary>
    private static Titulo TravarTitulo(AppDbContext db, int id)
    {
        return db.Titulos.FromSqlInterpolated($"SELECT * FROM titulos WHERE id = {id} FOR UPDATE").SingleOrDefault()
               ?? throw new RegraNegocioException("Título não encontrado.");
    }

    /// <summary>
    /// A title with ValorPago 0 is EmAberto, 40 of 100 is Parcial, and 100 of 100 is Quitado. This
    /// never returns Cancelado, so callers reject cancelled titles before calling it.
    /// </summary>
    private static StatusTitulo StatusPorValores(Titulo t)
    {
        if (t.ValorPago <= 0) return StatusTitulo.EmAberto;
        if (t.ValorPago < t.Valor) return StatusTitulo.Parcial;
        return StatusTitulo.Quitado;
    }

    /// <summary>Edita um título pendente: valores, pessoa, data e classificação (portador/meio de pagamento fica na baixa).</summary>
    public void Editar(int id, EdicaoTituloDados d, int usuarioId)
    {
        if (string.IsNullOrWhiteSpace(d.Descricao)) throw new RegraNegocioException("Informe a descrição.");
        if (d.Descricao.Trim().Length > 150) throw new RegraNegocioException("A descrição pode ter no máximo 150 caracteres.");
        // Valor is rounded by R2 before the positive check, so the check, the comparison with
        // ValorPago and the stored value all use the same number.
        var valor = R2(d.Valor);
        if (valor <= 0) throw new RegraNegocioException("Informe um valor maior que zero.");
        if (d.Vencimento < d.Emissao) throw new RegraNegocioException("O vencimento não pode ser anterior à emissão.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        // The lock is taken before the status and ValorPago checks, so a payment running at the
        // same time cannot change them between the check and the save.
        var t = TravarTitulo(db, id);
        if (t.Status == StatusTitulo.Cancelado)
            throw new RegraNegocioException("Título cancelado não pode ser alterado.");
        if (t.Status == StatusTitulo.Quitado)
            throw new RegraNegocioException("Título já quitado não pode ser alterado. Estorne a baixa antes, se necessário.");
        // With 60 already paid, a new value of 50 is rejected. A value of exactly 60 is accepted,
        // and the status then becomes Quitado.
        if (valor < t.ValorPago)
            throw new RegraNegocioException($"O valor não pode ser menor que o já quitado ({t.ValorPago:C2}).");

        // A supplier only makes sense on a payable title and a client only on a receivable one, so
        // the id that does not fit the title's type is discarded.
        var fid = t.Tipo == TipoTitulo.Pagar ? d.FornecedorId : null;
        var cid = t.Tipo == TipoTitulo.Receber ? d.ClienteId : null;
        // Only a plan or cost center that actually changes is validated, so a title whose current
        // account was later deactivated can still be edited.
        var pid = d.PlanoContaId != t.PlanoContaId ? d.PlanoContaId : null;
        var ccid = d.CentroCustoId != t.CentroCustoId ? d.CentroCustoId : null;
        // The returned name is discarded here; the call only ensures that a referenced supplier or
        // client exists.
        ValidarPessoa(db, t.Tipo, fid, cid, d.PessoaNome);
        ValidarClassificacao(db, t.Tipo, pid, ccid);

        var pessoa = Limpo(d.PessoaNome, 100);
        // Edição sem trocar o cadastro (ex.: só alterar o valor): mantém o vínculo com o cliente/fornecedor
        // e guarda o texto normalizado com o mesmo formato do banco — não "converte" títulos antigos nem bagunça o histórico.
        if (fid is null && cid is null && pessoa is not null)
        {
            // If the title is linked to a record and the typed name matches that record's current
            // name, ignoring case, the original ids and stored text are restored. This way an edit
            // that only changes the amount does not drop the link.
            var vinculada = t.FornecedorId ?? t.ClienteId;
            if (vinculada is not null && string.Equals(NomePessoa(db, t), pessoa, StringComparison.CurrentCultureIgnoreCase))
                (pessoa, cid, fid) = (t.PessoaNome, t.ClienteId, t.FornecedorId);
        }

        // The change list is built before the assignments below because it compares the old values
        // with the new ones. An empty result means nothing changed, and then no audit entry is
        // written.
        var mudancas = Auditoria.Mudancas(
            ("Descrição", t.Descricao, d.Descricao.Trim()), ("Documento", t.Documento, Limpo(d.Documento, 60)),
            ("Fornecedor", t.FornecedorId, fid), ("Cliente", t.ClienteId, cid), ("Pessoa", t.PessoaNome, pessoa),
            ("Plano", t.PlanoContaId, d.PlanoContaId), ("Centro", t.CentroCustoId, d.CentroCustoId),
            ("Emissão", t.Emissao, d.Emissao), ("Vencimento", t.Vencimento, d.Vencimento),
            ("Valor", t.Valor, valor), ("Obs.", t.Observacao, Limpo(d.Observacao, 500)));

        t.Descricao = d.Descricao.Trim();
        t.Documento = Limpo(d.Documento, 60);
        t.FornecedorId = fid;
        t.ClienteId = cid;
        t.PessoaNome = pessoa;
        t.PlanoContaId = d.PlanoContaId;
        t.CentroCustoId = d.CentroCustoId;
        t.Emissao = d.Emissao;
        t.Vencimento = d.Vencimento;
        t.Valor = valor;
        t.Observacao = Limpo(d.Observacao, 500);
        // The status is recomputed because Valor may have changed. For example, a Parcial title
        // with 60 paid of 100, edited down to 60, becomes Quitado.
        t.Status = StatusPorValores(t);
        t.AtualizadoEm = DateTime.UtcNow;
        if (!string.IsNullOrEmpty(mudancas))
            Auditoria.Registrar(db, usuarioId, "Título alterado",
                $"Título {t.Id} ({FinanceiroTextos.Tipo(t.Tipo)}) — {mudancas}");
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Cancela um título em aberto. Com baixa, estorne antes. Retorna quantos títulos foram cancelados.</summary>
    public int Cancelar(int id, string motivo, int usuarioId, bool demaisParcelas = false)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new RegraNegocioException("Informe o motivo do cancelamento.");
        var motivoLimpo = Limpo(motivo, 300)!;

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        // This untracked read only supplies Grupo. The rows that are actually changed come from
        // the locked query below.
        var principal = db.Titulos.AsNoTracking().FirstOrDefault(x => x.Id == id)
                        ?? throw new RegraNegocioException("Título não encontrado.");
        // With demaisParcelas and a group, every installment of the same launch is targeted;
        // otherwise only the given id. Sorting the ids and locking with ORDER BY id makes calls
        // running at the same time acquire the row locks in the same order.
        int[] alvos = (demaisParcelas && principal.Grupo is { } g) ? [.. db.Titulos.Where(x => x.Grupo == g).Select(x => x.Id).OrderBy(x => x)] : [id];
        var titulos = db.Titulos.FromSqlInterpolated($"SELECT * FROM titulos WHERE id = ANY({alvos}) ORDER BY id FOR UPDATE").ToList();
        // The requested title is always among the locked rows, since its id is in the target list
        // and it was just found.
        var t = titulos.Single(x => x.Id == id);
        // These checks apply only to the requested title. Other installments that are paid,
        // partially paid or already cancelled are skipped silently by the filter below.
        if (t.Status == StatusTitulo.Cancelado) throw new RegraNegocioException("Este título já está cancelado.");
        if (t.Status == StatusTitulo.Quitado) throw new RegraNegocioException("Título quitado não pode ser cancelado. Estorne a baixa antes.");
        if (t.ValorPago > 0) throw new RegraNegocioException("Este título tem baixas. Estorne-as antes de cancelar.");
        // Every title cancelled in this call shares one timestamp.
        var agora = DateTime.UtcNow;
        var cancelados = new List<Titulo>();
        // In a group of 3 where installment 2 is Parcial, installments 1 and 3 are cancelled and 2
        // is returned as the count.
        foreach (var c in titulos.Where(x => x.Status == StatusTitulo.EmAberto && x.ValorPago == 0))
        {
            c.Status = StatusTitulo.Cancelado;
            c.CanceladoEm = agora;
            c.MotivoCancelamento = motivoLimpo;
            c.AtualizadoEm = agora;
            cancelados.Add(c);
        }
        Auditoria.Registrar(db, usuarioId, "Título cancelado",
            $"{FinanceiroTextos.Tipo(t.Tipo)} · {t.Descricao} · títulos {string.Join(", ", cancelados.Select(c => $"{c.Id} ({c.Parcela}/{c.TotalParcelas}, {c.Valor:N2})"))} · motivo: {motivoLimpo}");
        db.SaveChanges();
        tx.Commit();
        return cancelados.Count;
    }

    /// <summary>Baixa (total ou parcial) de um título, registrando juros/desconto e o movimento no caixa.</summary>
    public BaixaTitulo Baixar(BaixaDados b, int usuarioId)
    {
        // All three amounts are rounded before validation. The amount that moves cash is principal
        // plus interest minus discount: for example, 100 + 5 − 10 = 95.
        var principal = R2(b.Principal);
        var juros = R2(b.Juros);
        var desconto = R2(b.Desconto);
        if (principal <= 0) throw new RegraNegocioException("Informe o valor a quitar.");
        if (juros < 0 || desconto < 0) throw new RegraNegocioException("Juros e desconto não podem ser negativos.");
        // Because the discount cannot exceed the principal, the total is never negative. It is
        // zero only when the discount equals the principal and there is no interest, and in that
        // case no cash movement is written.
        if (desconto > principal) throw new RegraNegocioException("O desconto não pode ser maior que o valor quitado.");
        if (b.Forma == FormaPagamento.Fiado) throw new RegraNegocioException("Escolha como o valor foi pago (fiado não quita título).");
        if (!FormaPagamentoRegras.AceitaEmBaixa(b.Forma)) throw new RegraNegocioException("Forma de pagamento inválida.");
        if (b.Data > Hoje) throw new RegraNegocioException("A data da baixa não pode ser futura.");
        var total = principal + juros - desconto; // o que movimenta o caixa (juros somam, desconto abate)

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        // The title is locked before the balance is computed, so two payments at the same time
        // cannot both pass the check against the same balance.
        var t = TravarTitulo(db, b.TituloId);
        if (t.Status == StatusTitulo.Cancelado) throw new RegraNegocioException("Título cancelado não pode ser baixado.");
        if (t.Status == StatusTitulo.Quitado) throw new RegraNegocioException("Este título já está quitado.");
        var saldo = t.Valor - t.ValorPago;
        // Only the principal is limited by the balance; interest can push the total above what
        // remains. For example, with a balance of 30, a principal of 30 plus interest of 2 is
        // accepted.
        if (principal > saldo)
            throw new RegraNegocioException($"O valor a quitar ({principal:C2}) é maior que o saldo do título ({saldo:C2}). Use o campo de juros para acréscimos.");

        var conta = db.ContasFinanceiras.AsNoTracking().FirstOrDefault(c => c.Id == b.ContaFinanceiraId)
                    ?? throw new RegraNegocioException("Escolha a conta financeira.");
        if (!conta.Ativo) throw new RegraNegocioException($"A conta \"{conta.Nome}\" está inativa.");
        // The payment date is checked against the account with ExigirAposSaldoInicial before any
        // value is changed.
        ExigirAposSaldoInicial(conta, b.Data);

        // Only the principal reduces the balance. Interest and discount accumulate separately,
        // while the payment record stores the total, so Estornar recovers the principal as Valor −
        // Juros + Desconto.
        t.ValorPago += principal; t.JurosPagos += juros; t.DescontosConcedidos += desconto;
        t.Status = StatusPorValores(t);
        t.AtualizadoEm = DateTime.UtcNow;

        var baixa = new BaixaTitulo
        { TituloId = t.Id, Data = b.Data, Valor = total, Juros = juros, Desconto = desconto,
          ContaFinanceiraId = conta.Id, Forma = b.Forma, UsuarioId = usuarioId,
          Observacao = Limpo(b.Observacao, 300) };
        db.BaixasTitulo.Add(baixa);
        // This first save gives the payment its Id, which the cash movement needs for
        // BaixaTituloId. Everything is still rolled back if a later step fails before Commit.
        db.SaveChanges();
        var pessoa = NomePessoa(db, t);
        if (total > 0)
        {
            // A receivable produces an Entrada and a payable a Saida. The description looks like
            // "Pagamento: Rent (2/3) · Name", cut to 200 characters.
            db.MovimentosFinanceiros.Add(new MovimentoFinanceiro
            {
                ContaFinanceiraId = conta.Id, Data = b.Data,
                Tipo = t.Tipo == TipoTitulo.Receber ? TipoMovimentoFinanceiro.Entrada : TipoMovimentoFinanceiro.Saida,
                Valor = total,
                Descricao = Limpo((t.Tipo == TipoTitulo.Receber ? "Recebimento" : "Pagamento") + ": " + t.Descricao
                            + (t.TotalParcelas > 1 ? $" ({t.Parcela}/{t.TotalParcelas})" : "")
                            + (pessoa == null ? "" : " · " + pessoa), 200),
                PlanoContaId = t.PlanoContaId, CentroCustoId = t.CentroCustoId,
                BaixaTituloId = baixa.Id, UsuarioId = usuarioId
            });
        }
        Auditoria.Registrar(db, usuarioId, t.Tipo == TipoTitulo.Receber ? "Título recebido" : "Título pago",
            $"Título {t.Id} · {t.Descricao} · principal {principal:N2} · juros {juros:N2} · desconto {desconto:N2} · total {total:N2} · {conta.Nome} · {FormaPagamentoTexto.Nome(b.Forma)} · {FinanceiroTextos.Status(t.Status, t.Tipo)}");
        db.SaveChanges();
        tx.Commit();
        return baixa;
    }

    /// <summary>Estorna uma baixa (devolve o valor/juros/desconto ao título e lança o movimento de estorno no caixa).</summary>
    public void Estornar(int baixaId, string motivo, int usuarioId)
    {
        if (string.IsNullOrWhiteSpace(motivo)) throw new RegraNegocioException("Informe o motivo do estorno.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirGestao(db, usuarioId);
        // Only the title id is read first, so the title is locked before the payment row. This is
        // the same order Baixar uses: the title first.
        var tituloId = db.BaixasTitulo.Where(x => x.Id == baixaId).Select(x => (int?)x.TituloId).FirstOrDefault()
                       ?? throw new RegraNegocioException("Baixa não encontrada.");
        var t = TravarTitulo(db, tituloId);
        var b = db.BaixasTitulo.FromSqlInterpolated($"SELECT * FROM baixas_titulo WHERE id = {baixaId} FOR UPDATE").Single();
        // The lock on the payment row makes a second reversal of the same payment, running at the
        // same time, wait and then fail on Estornada.
        if (b.Estornada) throw new RegraNegocioException("Esta baixa já foi estornada.");
        if (t.Status == StatusTitulo.Cancelado) throw new RegraNegocioException("O título está cancelado.");

        // This recovers the principal from the stored total. For example, Valor 95, Juros 5 and
        // Desconto 10 give 100 to subtract from ValorPago.
        var principalBaixa = b.Valor - b.Juros + b.Desconto;
        // The amounts are clamped at zero so that a reversal can never leave negative paid amounts
        // on the title.
        t.ValorPago = Math.Max(0, t.ValorPago - principalBaixa);
        t.JurosPagos = Math.Max(0, t.JurosPagos - b.Juros);
        t.DescontosConcedidos = Math.Max(0, t.DescontosConcedidos - b.Desconto);
        // A Quitado title becomes Parcial or EmAberto again, depending on what remains paid.
        t.Status = StatusPorValores(t);
        t.AtualizadoEm = DateTime.UtcNow;
        b.Estornada = true;
        b.EstornadaEm = DateTime.UtcNow;
        // The reason is appended to any existing note and the result is cut to 300 characters.
        b.Observacao = Limpo((b.Observacao == null ? "" : b.Observacao + " · ") + "Estorno: " + motivo.Trim(), 300);
        b.AtualizadoEm = DateTime.UtcNow;

        // The first movement linked to this payment, if any, provides the description reused in
        // the reversing entry.
        var mov = db.MovimentosFinanceiros.AsNoTracking().Where(m => m.BaixaTituloId == baixaId)
                  .OrderBy(m => m.Id).FirstOrDefault();
        // A payment with a total of zero never produced a movement, so there is nothing to reverse
        // in cash.
        if (b.Valor > 0)
        {
            // A reversing movement is only added when the payment has no CaixaId; otherwise no
            // movement is written here.
            if (b.CaixaId is null)
            {
                db.MovimentosFinanceiros.Add(new MovimentoFinanceiro
                {
                    ContaFinanceiraId = b.ContaFinanceiraId!.Value,
                    Data = Hoje < b.Data ? b.Data : Hoje,
                    Tipo = t.Tipo == TipoTitulo.Receber ? TipoMovimentoFinanceiro.Saida : TipoMovimentoFinanceiro.Entrada,
                    Valor = b.Valor,
                    Descricao = Limpo("Estorno: " + (mov?.Descricao ?? t.Descricao), 200),
                    PlanoContaId = t.PlanoContaId, CentroCustoId = t.CentroCustoId,
                    BaixaTituloId = b.Id, UsuarioId = usuarioId
                });
            }
        }
        Auditoria.Registrar(db, usuarioId, "Baixa estornada",
            $"Título {t.Id} · {t.Descricao} · baixa {b.Id} de {b.Data:dd/MM/yyyy} · {b.Valor:N2} · motivo: {motivo.Trim()}");
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// The name from the linked record is preferred. If the id points to no record, this returns
    /// null instead of falling back to PessoaNome.
    /// </summary>
    private static string? NomePessoa(AppDbContext db, Titulo t)
    {
        if (t.FornecedorId is int f)
            return db.Fornecedores.AsNoTracking().Where(x => x.Id == f).Select(x => x.Nome).FirstOrDefault();
        if (t.ClienteId is int c)
            return db.Clientes.AsNoTracking().Where(x => x.Id == c).Select(x => x.Nome).FirstOrDefault();
        return t.PessoaNome;
    }

    /// <summary>
    /// Parcelas de um lançamento: o total em centavos dividido igualmente e a diferença de
    /// centavos na 1ª (100,00 em 3 = 33,34 + 33,33 + 33,33). Intervalo 0 = mensal, no mesmo dia
    /// do 1º vencimento (31/01 → 28/02 → 31/03); senão, a cada tantos dias.
    /// </summary>
    public static List<ParcelaPrevista> CalcularParcelas(decimal valorTotal, int parcelas, DateOnly primeiroVencimento, int intervaloDias = 0)
    {
        var total = R2(valorTotal);
        if (total <= 0) throw new RegraNegocioException("Informe um valor maior que zero.");
        if (parcelas < 1) throw new RegraNegocioException("Informe o número de parcelas (1 ou mais).");
        if (parcelas > LimiteParcelas) throw new RegraNegocioException($"O número de parcelas pode ser no máximo {LimiteParcelas}.");
        if (intervaloDias < 0) throw new RegraNegocioException("O intervalo entre as parcelas não pode ser negativo.");
        if (intervaloDias > 366) throw new RegraNegocioException("O intervalo entre as parcelas pode ser no máximo 366 dias.");

        // demais is the per-installment share truncated to cents: 10,00 in 4 gives 2,50 each. With
        // 0,05 in 10 the share truncates to 0 and the next check rejects it.
        var demais = Math.Floor(total / parcelas * 100m) / 100m;
        if (demais <= 0) throw new RegraNegocioException($"O valor {total:C2} não dá para {parcelas} parcelas.");
        // The first installment takes the remainder, so the installments always add up to the
        // rounded total exactly.
        var primeira = total - demais * (parcelas - 1);

        var lista = new List<ParcelaPrevista>(parcelas);
        try
        {
            for (var i = 0; i < parcelas; i++)
                lista.Add(new ParcelaPrevista(i + 1,
                    intervaloDias > 0 ? primeiroVencimento.AddDays(i * intervaloDias) : primeiroVencimento.AddMonths(i),
                    i == 0 ? primeira : demais));
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new RegraNegocioException("O vencimento das parcelas passa da maior data aceita.");
        }
        return lista;
    }

    /// <summary>O que não depende do banco: descrição, datas e parcelas.</summary>
    private static List<ParcelaPrevista> ValidarDados(NovoTituloDados d)
    {
        // IsDefined also rejects numeric values that are not members of the enum.
        if (!Enum.IsDefined(d.Tipo)) throw new RegraNegocioException("Informe se é conta a pagar ou a receber.");
        if (string.IsNullOrWhiteSpace(d.Descricao)) throw new RegraNegocioException("Informe a descrição.");
        if (d.Descricao.Trim().Length > 150) throw new RegraNegocioException("A descrição pode ter no máximo 150 caracteres.");
        if (d.PrimeiroVencimento < d.Emissao) throw new RegraNegocioException("O vencimento não pode ser anterior à emissão.");
        return CalcularParcelas(d.ValorTotal, d.Parcelas, d.PrimeiroVencimento, d.IntervaloDias);
    }

    /// <summary>Confere um lançamento sem gravar e devolve as parcelas que ele terá (prévia das telas).</summary>
    public List<ParcelaPrevista> Validar(NovoTituloDados d)
    {
        // Checks that need no database run first, then supplier/client and classification.
        // Permission is not checked and nothing is written.
        var parcelas = ValidarDados(d);
        using var db = Banco.Criar();
        // The supplier/client filter is the same as in CriarTitulos, so the preview accepts
        // exactly what creation will accept.
        ValidarPessoa(db, d.Tipo, d.Tipo == TipoTitulo.Pagar ? d.FornecedorId : null,
            d.Tipo == TipoTitulo.Receber ? d.ClienteId : null, d.PessoaNome);
        ValidarClassificacao(db, d.Tipo, d.PlanoContaId, d.CentroCustoId);
        return parcelas;
    }

    /// <summary>Lança um título a pagar ou a receber, em uma ou mais parcelas (um título por parcela).</summary>
    public List<Titulo> Criar(NovoTituloDados d, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        // Creation opens no explicit transaction; the titles and the audit entry are added to the
        // context and saved together by the call below.
        var titulos = CriarTitulos(db, d, usuarioId);
        // Títulos e auditoria num só SaveChanges: ou tudo, ou nada.
        db.SaveChanges();
        return titulos;
    }

    /// <summary>
    /// Parte reutilizável: valida e acrescenta os títulos num db já aberto, sem salvar. As parcelas
    /// de um mesmo lançamento ficam ligadas pelo mesmo Grupo.
    /// </summary>
    internal static List<Titulo> CriarTitulos(AppDbContext db, NovoTituloDados d, int usuarioId)
    {
        // The name returned by ValidarPessoa only appears in the audit text. PessoaNome stores the
        // cleaned free text even when a record is linked.
        var parcelas = ValidarDados(d);
        // Fornecedor só em conta a pagar e cliente só em conta a receber, como na edição.
        var fid = d.Tipo == TipoTitulo.Pagar ? d.FornecedorId : null;
        var cid = d.Tipo == TipoTitulo.Receber ? d.ClienteId : null;
        var pessoa = ValidarPessoa(db, d.Tipo, fid, cid, d.PessoaNome);
        ValidarClassificacao(db, d.Tipo, d.PlanoContaId, d.CentroCustoId);

        // Only launches with several installments get a group, so cancelling a single title with
        // demaisParcelas affects only that title.
        var grupo = parcelas.Count > 1 ? Guid.NewGuid() : (Guid?)null;
        var descricao = d.Descricao.Trim();
        // When no origin is given, the title's origin defaults to "Manual".
        var origem = Limpo(d.Origem, 40) ?? "Manual";
        var titulos = parcelas.Select(p => new Titulo
        {
            Tipo = d.Tipo,
            Documento = Limpo(d.Documento, 60),
            FornecedorId = fid,
            ClienteId = cid,
            PessoaNome = Limpo(d.PessoaNome, 100),
            PlanoContaId = d.PlanoContaId,
            CentroCustoId = d.CentroCustoId,
            Emissao = d.Emissao,
            Vencimento = p.Vencimento,
            Valor = p.Valor,
            Status = StatusTitulo.EmAberto,
            Descricao = descricao,
            Parcela = p.Numero,
            TotalParcelas = parcelas.Count,
            Grupo = grupo,
            VendaId = d.VendaId,
            Observacao = Limpo(d.Observacao, 500),
            Origem = origem,
            UsuarioId = usuarioId
        }).ToList();
        // Nothing is saved here. The caller must call SaveChanges, and ids are not assigned yet,
        // so the audit uses the sum and count instead of ids.
        db.Titulos.AddRange(titulos);
        // For example, three installments of 33,34 + 33,33 + 33,33 appear in the audit as "100,00
        // em 3x".
        Auditoria.Registrar(db, usuarioId, d.Tipo == TipoTitulo.Pagar ? "Conta a pagar lançada" : "Conta a receber lançada",
            $"{descricao} · {(pessoa is null ? "" : pessoa + " · ")}{titulos.Sum(x => x.Valor):N2} em {titulos.Count}x · " +
            $"1º vencimento {parcelas[0].Vencimento:dd/MM/yyyy} · origem: {origem}");
        return titulos;
    }
}
