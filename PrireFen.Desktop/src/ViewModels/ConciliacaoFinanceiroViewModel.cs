/*
 * Drives a bank-statement reconciliation tab: the user picks an account, imports an OFX file, and
 * the finance service pairs each statement transaction with the system's movements. The tab then
 * shows one row per transaction, a summary of counts and a comparison of the bank and system
 * balances. Importar parses the file off the UI thread, stores it in Extrato and calls
 * PrepararAsync. PrepararAsync also runs from CarregarAsync, on account change and after
 * confirmation, so rows follow the current Extrato and Conta. Confirmar sends the checked rows to
 * ConfirmarConciliacao, and Descartar clears the statement and all derived text.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Conciliação dos lançamentos com o extrato bancário: o operador importa um OFX,
/// o sistema pareia os créditos/débitos com os movimentos do financeiro e, no que
/// restar, permite criar o lançamento a partir do extrato (já classificado).
/// </summary>
public partial class ConciliacaoFinanceiroViewModel : AbaFinanceiroViewModel
{
    /// <summary>Opção para escolher explicitamente "não classificar nenhum plano".</summary>
    public sealed record SemClassificacao
    {
        /// <summary>
        /// Text shown in the plan picker; Confirmar turns this choice into a null plan id because
        /// it is not a PlanoConta.
        /// </summary>
        public override string ToString() => "(sem classificação)";
    }

    /// <summary>
    /// PrepararAsync clears and refills this collection, so row edits such as Incluir or Plano are
    /// lost whenever pairing is redone.
    /// </summary>
    public ObservableCollection<ItemConciliacaoViewModel> Itens { get; } = [];

    /// <summary>
    /// A null value means no statement is loaded; each change re-evaluates TemExtrato and the
    /// Confirmar and Descartar commands.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemExtrato)),
     NotifyCanExecuteChangedFor(nameof(ConfirmarCommand), nameof(DescartarCommand))]
    private ExtratoOfx? _extrato;

    /// <summary>
    /// Import stays disabled until an account is chosen.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportarCommand))]
    private ContaFinanceira? _conta;

    [ObservableProperty] private string _arquivo = "";
    [ObservableProperty] private string _infoExtrato = "";
    [ObservableProperty] private string _resumo = "";
    [ObservableProperty] private string _comparacaoSaldo = "";

    public ConciliacaoFinanceiroViewModel(FinanceiroViewModel pai) : base(pai) { }

    public IReadOnlyList<ContaFinanceira> Contas => Pai.ContasAtivas;

    public bool TemExtrato => Extrato is not null;

    /// <summary>Notifica a tela quando cadastros mudam e recompõe a conta escolhida.</summary>
    internal void CadastrosMudaram()
    {
        OnPropertyChanged(nameof(Contas));
        // Looks the selected account up again by Id in the refreshed list; if it is no longer
        // active, Conta becomes null and import is disabled.
        if (Conta is not null)
            Conta = Contas.FirstOrDefault(c => c.Id == Conta.Id);
    }

    /// <summary>
    /// A aba de conciliação abre com a conta CORRENTE selecionada — em geral é dela que
    /// sai o extrato bancário; o operador troca se a empresa tiver mais de uma.
    /// </summary>
    public override Task CarregarAsync()
    {
        OnPropertyChanged(nameof(Contas));
        if (Conta is null)
        {
            // Prefers the first checking account, then falls back to the first active account;
            // with no accounts Conta stays null.
            var inicial = Contas.FirstOrDefault(c => c.Tipo == TipoContaFinanceira.ContaCorrente)
                ?? Contas.FirstOrDefault();
            if (inicial is not null) Conta = inicial;
        }
        // Re-pairs only when both a statement and an account exist; a first open with no statement
        // does nothing more.
        return Extrato is not null && Conta is not null ? PrepararAsync() : Task.CompletedTask;
    }

    /// <summary>Trocar de conta com um extrato carregado refaz o pareamento.</summary>
    partial void OnContaChanged(ContaFinanceira? value)
    {
        // Runs in the background through Pai.Executar without awaiting; a null account leaves the
        // current rows untouched.
        if (Extrato is not null && value is not null)
            _ = Pai.Executar(PrepararAsync);
    }

    private bool TemConta() => Conta is not null;

    [RelayCommand(CanExecute = nameof(TemConta))]
    private async Task Importar()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Escolha o extrato bancário (OFX)",
            Filter = "Extrato OFX (*.ofx)|*.ofx;*.OFX|Todos os arquivos (*.*)|*.*",
        };
        // Cancelling the dialog keeps any statement already loaded.
        if (dlg.ShowDialog() != true) return;

        var caminho = dlg.FileName;
        await Pai.Executar(async () =>
        {
            var extrato = await Task.Run(() => LeitorOfx.LerArquivo(caminho));
            // The check comes before Extrato is assigned, so an empty file leaves the previous
            // statement in place.
            if (extrato.Transacoes.Count == 0)
                throw new RegraNegocioException("O arquivo não tem lançamentos (STMTTRN) no período.");

            Extrato = extrato;
            Arquivo = Path.GetFileName(caminho);
            // Joins only the bank fields that are present, e.g. a bank and an account with no
            // branch give "banco X · conta Y".
            var dadosBanco = string.Join(" · ", new[]
                    {
                        extrato.Banco is null ? null : "banco " + extrato.Banco,
                        extrato.Agencia is null ? null : "ag. " + extrato.Agencia,
                        extrato.Conta is null ? null : "conta " + extrato.Conta,
                    }.Where(p => p is not null)!);
            // Uses the statement's declared period when both ends exist; otherwise it uses the
            // earliest and latest transaction dates, which are valid because the count was checked
            // above.
            var periodo = extrato.Inicio is not null && extrato.Fim is not null
                ? $"{extrato.Inicio:dd/MM/yyyy} a {extrato.Fim:dd/MM/yyyy}"
                : $"{extrato.Transacoes.Min(t => t.Data):dd/MM/yyyy} a {extrato.Transacoes.Max(t => t.Data):dd/MM/yyyy}";
            InfoExtrato = $"{Arquivo} · {periodo}"
                + (dadosBanco.Length > 0 ? " · " + dadosBanco : "")
                + $" · {extrato.Transacoes.Count} lançamento(s)";

            await PrepararAsync();
        });
    }

    /// <summary>Casa o extrato com os lançamentos do sistema e monta a tela.</summary>
    private async Task PrepararAsync()
    {
        // Returns silently if the statement or the account is missing.
        if (Extrato is not { } extrato || Conta is not { } conta) return;

        var dataSaldo = extrato.DataSaldo;
        var (itens, saldoSistema) = await Task.Run(() =>
        {
            var i = Servico.PrepararConciliacao(conta.Id, extrato);
            // With a balance date, the system balance is taken on that same day so the two figures
            // compare like for like; without one, it uses the current balance.
            var s = dataSaldo is { } dt
                ? Servico.SaldoEm(conta.Id, dt)
                : Servico.Saldo(conta.Id);
            return (i, s);
        });

        // Opções de classificação por lado: créditos recebem planos de receita,
        // débitos planos de despesa.
        var neutros = Pai.Neutros;
        var opCredito = Opcoes(NaturezaConta.Receita, neutros);
        var opDebito = Opcoes(NaturezaConta.Despesa, neutros);
        Itens.Clear();
        // The sign picks the option list: a positive value gets the credit options, zero or
        // negative gets the debit options.
        foreach (var it in itens)
            Itens.Add(new ItemConciliacaoViewModel(it,
                it.Transacao.Valor > 0 ? opCredito : opDebito, neutros));

        var repetidos = itens.Count(i => i.Situacao == SituacaoConciliacao.JaImportado);
        var correspondentes = itens.Count(i => i.Situacao == SituacaoConciliacao.Correspondencia);
        var semMatch = itens.Count(i => i.Situacao == SituacaoConciliacao.Nova);
        var anteriores = itens.Count(i => i.Situacao == SituacaoConciliacao.AnteriorAoSaldoInicial);
        // Counts row view models rather than service items: new rows that came in unchecked.
        var inseguros = Itens.Count(i => i.EhNova && !i.Incluir);
        Resumo = $"{correspondentes} com lançamento correspondente · {semMatch} sem correspondência · {repetidos} já importada(s)"
            + (anteriores > 0 ? $" · {anteriores} anterior(es) ao saldo inicial (não entram)" : "")
            + (inseguros > 0 ? $" · {inseguros} crédito(s) sem classificação desmarcado(s): confira se são recebimentos de vendas do PDV" : "");

        // The difference is system minus bank: bank 1000.00 and system 950.00 show a difference of
        // -50.00. With no SaldoFinal, only the system balance is shown.
        ComparacaoSaldo = extrato.SaldoFinal is { } saldoFinal
            ? $"Saldo no extrato do banco"
                + (dataSaldo is { } dtE ? $" em {dtE:dd/MM/yyyy}" : "")
                + $": {saldoFinal:C2} · saldo no sistema ({conta.Nome})"
                + (dataSaldo is { } dtS ? $" em {dtS:dd/MM/yyyy}" : " hoje")
                + $": {saldoSistema:C2}"
                + (saldoFinal == saldoSistema
                    ? " · conferem ✓"
                    : $" · diferença {saldoSistema - saldoFinal:C2}")
            : $"Saldo atual no sistema ({conta.Nome}): {saldoSistema:C2}";
    }

    /// <summary>
    /// Planos do lado da transação (crédito→Receita, débito→Despesa). Os neutros
    /// entram no lado de receita; no de despesa, só o de repasse da adquirente.
    /// </summary>
    private List<object> Opcoes(NaturezaConta natureza, PlanosNeutros neutros)
    {
        // The explicit no-classification choice is always first.
        var lista = new List<object> { new SemClassificacao() };
        // Neutral plans come next: every active neutral plan on the revenue side, only RepassePdv
        // on the expense side.
        lista.AddRange(Pai.Planos.Where(p => p.Ativo && neutros.Contem(p.Id)
            && (natureza == NaturezaConta.Receita || p.Id == neutros.RepassePdv)));
        // Then the active non-neutral plans of the matching nature.
        lista.AddRange(Pai.Planos.Where(p => p.Ativo && p.Natureza == natureza
            && !neutros.Contem(p.Id)));
        return lista;
    }

    /// <summary>Marca/desmarca em lote as linhas que podem ser incluídas.</summary>
    [RelayCommand]
    private void MarcarTodos(string marcar)
    {
        // Only rows that can be included are touched; the parameter "sim" checks them and any
        // other value unchecks them.
        foreach (var i in Itens.Where(x => x.PodeIncluir))
            i.Incluir = marcar == "sim";
    }

    [RelayCommand(CanExecute = nameof(TemExtrato))]
    private async Task Confirmar()
    {
        // Taken into a local variable so that a later account change does not alter this
        // confirmation.
        var conta = Conta;
        if (conta is null) return;
        var marcadas = Itens.Where(i => i.Incluir && i.PodeIncluir).ToList();
        if (marcadas.Count == 0)
        {
            Dialogo.Info("Marque as linhas do extrato que deseja conciliar.");
            return;
        }

        var qtdConciliar = marcadas.Count(i => i.EhCorrespondencia);
        var qtdCriar = marcadas.Count(i => i.EhNova);
        var pergunta = $"Conta: {conta.Nome}\n\n"
            + $"• {qtdConciliar} lançamento(s) serão marcados como conciliados\n"
            + $"• {qtdCriar} lançamento(s) novos serão criados a partir do extrato\n\n"
            + "Confirmar?";
        if (!Dialogo.Confirmar(pergunta)) return;

        // A matched row carries its movement id, and a new row carries the chosen plan id, which
        // is null for SemClassificacao; every other id is null.
        var dados = marcadas.Select(i => new ConfirmacaoOfx(
            i.Item.Transacao,
            i.EhCorrespondencia ? i.Item.MovimentoId : null,
            i.EhNova ? (i.Plano as PlanoConta)?.Id : null)).ToList();
        var usuario = Sessao.UsuarioId;

        // The final message appears only when the service returned a result.
        ResultadoConciliacao? r = null;
        await Pai.Executar(async () =>
        {
            r = await Task.Run(() => Servico.ConfirmarConciliacao(conta.Id, dados, usuario));
            // Re-pairing after confirmation refreshes the rows so confirmed transactions show
            // their new status.
            await PrepararAsync();
        });

        if (r is not null)
            Dialogo.Info($"Conciliação concluída.\n\n"
                + $"{r!.Conciliados} conciliado(s) · {r.Criados} criado(s)"
                + (r.Ignorados > 0 ? $" · {r.Ignorados} ignorado(s) (já importados ou alterados)" : ""));
    }

    [RelayCommand(CanExecute = nameof(TemExtrato))]
    private void Descartar()
    {
        Extrato = null;
        Itens.Clear();
        // Resets all display text but keeps Conta, so another import can follow at once.
        Arquivo = InfoExtrato = Resumo = ComparacaoSaldo = "";
    }
}
