/*
 * Backs the accounts-and-statement tab, listing each account with its balance and showing the
 * selected account's statement for a From–To period. CarregarAsync reloads the account list, keeps
 * the previous selection by Id, totals the active balances and then loads the statement. Commands
 * open dialog windows or call the service and then run a reload. The _ajustando flag and Carregado
 * gate the property-change hooks, so that programmatic changes and changes made before the first
 * load do not start extra reloads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Desktop.Views;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Aba "Contas &amp; Extrato": as contas da empresa com o saldo de cada uma e o extrato
/// (razão da conta) do período escolhido. O total geral é a soma dos saldos das contas
/// ativas. "Exportar" grava o extrato da conta escolhida no formato pedido.
/// </summary>
public partial class ContasFinanceiroViewModel : AbaFinanceiroViewModel
{
    public ObservableCollection<ContaSaldo> Contas { get; } = [];
    public ObservableCollection<LinhaExtrato> Linhas { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditarContaCommand), nameof(ExcluirContaCommand)),
     NotifyPropertyChangedFor(nameof(TemConta))]
    private ContaSaldo? _contaSelecionada;

    [ObservableProperty] private bool _incluirInativas;
    [ObservableProperty] private DateTime _de;
    [ObservableProperty] private DateTime _ate;
    [ObservableProperty] private ExtratoConta? _extrato;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ExcluirLancamentoCommand), nameof(AlternarConciliadoCommand))]
    private LinhaExtrato? _lancamento;

    [ObservableProperty] private decimal _totalGeral;
    [ObservableProperty] private bool _carregado;

    // Mudanças programáticas (escolher conta / definir de-até) não disparam a recarga.
    private bool _ajustando;

    public ContasFinanceiroViewModel(FinanceiroViewModel pai) : base(pai)
    {
        // Assumes PeriodoRapido returns a value for this key. The backing fields are set directly,
        // so no generated change hooks run during construction.
        var (de, ate) = FinanceiroViewModel.PeriodoRapido("mesAteHoje")!.Value;
        _de = de;
        _ate = ate;
    }

    public bool TemConta => ContaSelecionada is not null;

    public override async Task CarregarAsync()
    {
        // The flag is copied to a local so the background task uses the value read at call time.
        var inativas = IncluirInativas;
        var lista = await Task.Run(() => Servico.ListarContas(inativas));
        // The Id is taken before the list is cleared. The reload then reselects the same account,
        // falls back to the first one, or ends up null when the list is empty.
        var idAtual = ContaSelecionada?.Conta.Id;

        // Suppresses OnContaSelecionadaChanged, because the statement is loaded explicitly below.
        // The finally block clears the flag even if the loop throws.
        _ajustando = true;
        try
        {
            Contas.Clear();
            foreach (var c in lista) Contas.Add(c);
            ContaSelecionada = Contas.FirstOrDefault(c => c.Conta.Id == idAtual) ?? Contas.FirstOrDefault();
        }
        finally
        {
            _ajustando = false;
        }

        // Inactive accounts may be listed but never count toward the total. For example, active
        // balances of 100 and 50 and an inactive balance of 30 give 150.
        TotalGeral = lista.Where(c => c.Conta.Ativo).Sum(c => c.Saldo);
        await CarregarExtratoAsync();
        // Until this is set, the change hooks do nothing.
        Carregado = true;
    }

    private async Task CarregarExtratoAsync()
    {
        var conta = ContaSelecionada;
        if (conta is null)
        {
            Extrato = null;
            Linhas.Clear();
            return;
        }
        var id = conta.Conta.Id;
        var de = FinanceiroViewModel.Dia(De);
        var ate = FinanceiroViewModel.Dia(Ate);
        var extrato = await Task.Run(() => Servico.Extrato(id, de, ate));
        // Se outra conta foi escolhida enquanto a consulta rodava, descarta.
        if (ContaSelecionada != conta) return;

        // Restores the selected entry by Id. It becomes null if the entry left the period, which
        // disables the entry commands.
        var sel = Lancamento?.Id;
        Extrato = extrato;
        Linhas.Clear();
        foreach (var l in extrato.Linhas) Linhas.Add(l);
        Lancamento = Linhas.FirstOrDefault(l => l.Id == sel);
    }

    /// <summary>Depois de criar/editar/excluir/lançar: recarrega os cadastros do módulo quando
    /// pedido (a conta não vive só nesta aba) e redesenha.</summary>
    private async Task DepoisDeMudarAsync(bool cadastros)
    {
        await Pai.Executar(async () =>
        {
            // Account changes pass true, because the lists handed to the windows (ContasAtivas and
            // the others) come from the parent.
            if (cadastros) await Pai.RecarregarCadastrosAsync();
            await CarregarAsync();
        });
    }

    [RelayCommand]
    private async Task NovaConta()
    {
        // The tab refreshes only when Janela returns true.
        if (Janela(() => FinanceiroContaWindow.Abrir(null))) await DepoisDeMudarAsync(cadastros: true);
    }

    [RelayCommand(CanExecute = nameof(TemConta))]
    private async Task EditarConta()
    {
        if (ContaSelecionada is { } c && Janela(() => FinanceiroContaWindow.Abrir(c.Conta)))
            await DepoisDeMudarAsync(cadastros: true);
    }

    [RelayCommand(CanExecute = nameof(TemConta))]
    private async Task ExcluirConta()
    {
        if (ContaSelecionada is not { } c) return;
        if (!Dialogo.Confirmar($"Excluir a conta \"{c.Conta.Nome}\"?\n\nSe ela já tiver movimentos, será apenas " +
                               "inativada (o histórico é mantido)."))
            return;
        // The user Id is read before the background call.
        var usuario = Sessao.UsuarioId;
        string? msg = null;
        await Pai.Executar(async () =>
        {
            // ExcluirConta pode decidir por inativar (tem movimento) — a mensagem vem no resultado.
            msg = await Task.Run(() => Servico.ExcluirConta(c.Conta.Id, usuario));
        });
        // msg is still null if the service returned null or the delegate never assigned it. In
        // that case there is no message and no reload.
        if (msg is null) return;
        Dialogo.Info(msg);
        await DepoisDeMudarAsync(cadastros: true);
    }

    [RelayCommand]
    private async Task Receita()
    {
        // The selected account, possibly null, is passed as the dialog's default account.
        if (Janela(() => FinanceiroLancamentoWindow.Abrir(TipoMovimentoFinanceiro.Entrada, ContaSelecionada?.Conta,
                Pai.ContasAtivas, Pai.Planos, Pai.Centros, Pai.Neutros)))
            await DepoisDeMudarAsync(cadastros: false);
    }

    [RelayCommand]
    private async Task Despesa()
    {
        if (Janela(() => FinanceiroLancamentoWindow.Abrir(TipoMovimentoFinanceiro.Saida, ContaSelecionada?.Conta,
                Pai.ContasAtivas, Pai.Planos, Pai.Centros, Pai.Neutros)))
            await DepoisDeMudarAsync(cadastros: false);
    }

    [RelayCommand]
    private async Task Transferir()
    {
        if (Janela(() => FinanceiroTransferenciaWindow.Abrir(ContaSelecionada?.Conta, Pai.ContasAtivas)))
            await DepoisDeMudarAsync(cadastros: false);
    }

    private bool PodeExcluirLancamento() => Lancamento is { PodeExcluir: true };

    [RelayCommand(CanExecute = nameof(PodeExcluirLancamento))]
    private async Task ExcluirLancamento()
    {
        if (Lancamento is not { } l) return;
        // Transfers get a message that mentions both sides. Other entries show their description.
        if (!Dialogo.Confirmar(l.Transferencia.HasValue
                ? $"Excluir a transferência de {l.Valor:C2} de {l.Data:dd/MM/yyyy}? Os dois lados (origem e destino) " +
                  "serão removidos."
                : $"Excluir o lançamento \"{l.Descricao}\" de {l.Valor:C2} ({l.Data:dd/MM/yyyy})?"))
            return;
        var usuario = Sessao.UsuarioId;
        await Pai.Executar(async () =>
        {
            await Task.Run(() => Servico.ExcluirMovimento(l.Id, usuario));
            // Only this tab reloads, because deleting an entry does not touch the cadastros.
            await CarregarAsync();
        });
    }

    private bool TemLancamento() => Lancamento is not null;

    [RelayCommand(CanExecute = nameof(TemLancamento))]
    private async Task AlternarConciliado()
    {
        if (Lancamento is not { } l) return;
        // A prompt appears only when undoing a conciliation that carries an IdExtrato. All other
        // toggles happen without confirmation.
        if (l.Conciliado && l.IdExtrato is not null &&
            !Dialogo.Confirmar("Este lançamento foi conciliado por arquivo OFX. Desfazer a conciliação permite que a " +
                               "linha do extrato seja importada de novo. Continuar?"))
            return;
        var usuario = Sessao.UsuarioId;
        await Pai.Executar(async () =>
        {
            // The new state is the inverse of the value captured in l when the command started.
            await Task.Run(() => Servico.DefinirConciliado(l.Id, !l.Conciliado, usuario));
            await CarregarAsync();
        });
    }

    [RelayCommand]
    private void Periodo(string? qual)
    {
        // An unknown or null key yields no tuple, so the method returns without changing anything.
        if (FinanceiroViewModel.PeriodoRapido(qual) is not var (de, ate)) return;
        // Setting both dates would otherwise fire two delayed reloads. One immediate reload
        // follows instead.
        _ajustando = true;
        try
        {
            De = de;
            Ate = ate;
        }
        finally
        {
            _ajustando = false;
        }
        RecarregarComAtraso(0);
    }

    [RelayCommand]
    private Task Exportar(string? formato) => Pai.Executar(async () =>
    {
        // The exception is thrown inside Executar, which receives it.
        if (Extrato is null) throw new RegraNegocioException("Escolha uma conta para exportar o extrato.");
        // Only spaces are replaced. For example, "Conta Corrente" becomes
        // "extrato-conta-corrente".
        await Pai.ExportarAsync(FinanceiroServico.RelatorioExtrato(Extrato),
            "extrato-" + Extrato.Conta.Nome.ToLowerInvariant().Replace(' ', '-'), formato);
    });

    partial void OnContaSelecionadaChanged(ContaSaldo? value)
    {
        // Only user-driven selections after the first load fetch the statement. The task is not
        // awaited, because partial void methods cannot await.
        if (!_ajustando && Carregado) Pai.Executar(CarregarExtratoAsync);
    }

    partial void OnIncluirInativasChanged(bool value)
    {
        // Passes 0, unlike the date hooks.
        if (Carregado) RecarregarComAtraso(0);
    }

    partial void OnDeChanged(DateTime value)
    {
        // Passes 250, unlike the immediate reload after a quick period.
        if (!_ajustando && Carregado) RecarregarComAtraso(250);
    }

    partial void OnAteChanged(DateTime value)
    {
        if (!_ajustando && Carregado) RecarregarComAtraso(250);
    }
}
