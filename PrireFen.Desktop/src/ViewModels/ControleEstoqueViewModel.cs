/*
 * View model for a management page with tabs for lot expiry, losses, stock counting and
 * warehouses; the warehouse tab is the fully worked part here. Loads run through ExecutarAsync,
 * with blocking service calls moved onto Task.Run and the results copied into observable
 * collections afterwards. The warehouse tab keeps a selected warehouse and switches its detail
 * area between per-product balances and transfer history through VerHistorico. Create, edit,
 * delete and transfer actions open dialogs, call TransferenciaServico, and on success reload the
 * list, which restores the selection and then reloads the detail.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Desktop.Views;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using MessageBox = System.Windows.MessageBox;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Lotes e inventário: abas de lote/validade, perdas, contagem de estoque e depósitos.
/// Tudo é gestão — a página inteira é protegida por <c>Sessao.ExigirGestao()</c>, como as outras
/// telas de gestão.</summary>
[SuppressMessage("Design", "MVVMTK0045")]
[SuppressMessage("Style", "IDE0080:Remova a supressão desnecessária", Justification = "o gerador usa campos parciais únicos por propriedade; supressões de campo antigas tornaram-se redundantes")]
[SuppressMessage("Style", "IDE0079", Justification = "mesmo motivo — as supressões deixaram de ser necessárias")]
public partial class ControleEstoqueViewModel : PaginaViewModel
{
    /// <summary>
    /// Service instances owned by this view model. _s is not called in the code below; _ts serves
    /// every warehouse and transfer call.
    /// </summary>
    private readonly ControleEstoqueServico _s = new();
    private readonly TransferenciaServico _ts = new();

    public override string Titulo => "Lotes e inventário";
    public override string Descricao => "Lotes e validade, perdas, contagem de estoque, depósitos e transferências";

    /// <summary>
    /// Worked case of the rule shown to the user: 10 counted, 12 in the system when counted and 9
    /// now gives 10 + (9 − 12) = 7.
    /// </summary>
    public string RegraInventario =>
        "Ao finalizar, o novo saldo de cada item contado é: contado + (saldo atual − saldo do sistema no momento da contagem). Assim as vendas e entradas feitas durante a contagem são preservadas, sem contar nenhuma duas vezes. Ao somar leituras, vale o saldo da primeira leitura do item. Se o resultado for negativo, o saldo fica zero.";

    public event Action<string>? PedirFoco;

    /// <summary>
    /// Entry point for a page load. It clears all four loaded flags and loads only the active tab.
    /// The checks run in the order Perdas, Inventário, Depósitos, and Validade is the fallback when
    /// none of those flags is set.
    /// </summary>
    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        _validadeCarregada = _perdasCarregadas = _inventarioCarregado = _depositosCarregados = false;
        if (AbaPerdas) await CarregarPerdasCoreAsync();
        else if (AbaInventario) await CarregarInventariosCoreAsync();
        else if (AbaDepositos) await CarregarDepositosCoreAsync();
        else await CarregarValidadeCoreAsync();
    });

    #region Depósitos e transferências

    [ObservableProperty] private bool _abaDepositos;

    /// <summary>Indica que a lista deste ecrã já foi carregada ao menos uma vez — evita o caminho
    /// em que o código muda a seleção antes de a coleção estar populada.</summary>
    private bool _depositosCarregados;

    public ObservableCollection<DepositoInfo> Depositos { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemDepositoSelecionado), nameof(TituloDeposito))]
    [NotifyCanExecuteChangedFor(nameof(EditarDepositoCommand), nameof(ExcluirDepositoCommand))]
    private DepositoInfo? _depositoSelecionado;

    public ObservableCollection<SaldoDepositoInfo> SaldosDeposito { get; } = new();

    [ObservableProperty] private SaldoDepositoInfo? _saldoSelecionado;
    [ObservableProperty] private string? _buscaSaldo;

    public ObservableCollection<TransferenciaInfo> Transferencias { get; } = new();
    [ObservableProperty] private bool _verHistorico;
    [ObservableProperty] private string? _periodoTransferencias;
    [ObservableProperty] private string? _rodapeDepositos;
    [ObservableProperty] private string? _rodapeTransferencias;
    [ObservableProperty] private string? _textoVazioSaldos;

    public bool TemDepositoSelecionado => DepositoSelecionado != null;

    /// <summary>
    /// Inverse of VerHistorico for two-way radio binding. Setting it to true clears VerHistorico,
    /// and setting it to false has no effect.
    /// </summary>
    public bool VerSaldos { get => !VerHistorico; set { if (value) VerHistorico = false; } }

    /// <summary>
    /// Example: an active, non-default warehouse named "Câmara fria" with Ativo false shows "Câmara
    /// fria (inativo)". The default warehouse gets " (padrão)" whether or not it is active.
    /// </summary>
    public string TituloDeposito =>
        DepositoSelecionado is { } d ? $"{d.Nome}{(d.Padrao ? " (padrão)" : d.Ativo ? "" : " (inativo)")}" : "Selecione um depósito";

    public string RegraDepositos =>
        "O depósito padrão é onde acontecem as vendas, devoluções, perdas, entradas e o inventário. Os outros só mudam por transferência. A soma dos depósitos é sempre o estoque do produto; se uma venda passar do que está no padrão, a diferença sai dos outros depósitos e fica anotada no movimento.";

    private Task CarregarDepositosAsync() => ExecutarAsync(CarregarDepositosCoreAsync);

    private async Task CarregarDepositosCoreAsync()
    {
        // The list is fetched off the UI thread. The collections are changed only after the await,
        // back on the calling context.
        var depositos = await Task.Run(() => _ts.ListarDepositos(true));
        // The id is captured before Clear so the same warehouse can be reselected after the
        // refill.
        var selId = DepositoSelecionado?.Id;
        _depositosCarregados = false;          // a seleção abaixo não pode disparar o carregamento do detalho ainda
        Depositos.Clear();
        foreach (var d in depositos) Depositos.Add(d);
        // Reselects the previous warehouse by id if it still exists, otherwise the first one. An
        // empty list leaves the selection null.
        DepositoSelecionado = Depositos.FirstOrDefault(d => d.Id == selId) ?? Depositos.FirstOrDefault();
        _depositosCarregados = true;
        // The count covers active warehouses only, while the quantity and cost totals add up every
        // returned warehouse, inactive ones included.
        RodapeDepositos = $"{depositos.Count(d => d.Ativo)} depósito(s) ativo(s) · {depositos.Sum(d => d.Quantidade):#,##0.###} unidades · {depositos.Sum(d => d.ValorCusto):C2} ao custo";
        // The detail is reloaded directly after the flag is set again, so it matches the selection
        // chosen above.
        await CarregarDetalheCoreAsync();
    }

    private Task CarregarDetalheDepositoAsync() => ExecutarAsync(CarregarDetalheCoreAsync);

    /// <summary>
    /// Maps the period key to an inclusive date range ending today. "7" covers six days back plus
    /// today. Null or any unknown key falls back to 30 days (29 back plus today). For example, on
    /// the 10th of a month, "mes" gives the 1st to the 10th.
    /// </summary>
    private (DateTime De, DateTime Ate) PeriodoAtual()
    {
        var hoje = DateTime.Today;
        return PeriodoTransferencias switch
        {
            "hoje" => (hoje, hoje),
            "7" => (hoje.AddDays(-6), hoje),
            "mes" => (new DateTime(hoje.Year, hoje.Month, 1), hoje),
            "ano" => (new DateTime(hoje.Year, 1, 1), hoje),
            _ => (hoje.AddDays(-29), hoje),
        };
    }

    private async Task CarregarDetalheCoreAsync()
    {
        var dep = DepositoSelecionado;
        // VerHistorico decides which list is filled; the other list is left untouched.
        if (VerHistorico)
        {
            var (de, ate) = PeriodoAtual();
            // A null id passes no warehouse filter, so history for all warehouses is requested
            // when nothing is selected.
            var depId = dep?.Id;
            var lista = await Task.Run(() => _ts.Historico(de, ate, depId));
            Transferencias.Clear();
            foreach (var t in lista) Transferencias.Add(t);
            // Builds the footer text. It names the warehouse when one is selected, and it adds a
            // notice when 1000 or more rows come back.
            RodapeTransferencias = $"{lista.Count:N0} transferência(s) de {de:dd/MM/yyyy} a {ate:dd/MM/yyyy}"
                + (dep != null ? $" envolvendo {dep.Nome}" : "")
                + (lista.Count >= 1000 ? " · mostrando as 1.000 mais recentes" : "");
        }
        else
        {
            // The balance list is cleared before the null check, so with no selection the grid is
            // empty and only the hint text shows.
            SaldosDeposito.Clear();
            if (dep == null) { TextoVazioSaldos = "Selecione um depósito à esquerda."; return; }
            // The search text is copied into a local so the background query and the empty-state
            // message below use the same value.
            var busca = BuscaSaldo;
            foreach (var s in await Task.Run(() => _ts.SaldosPorProduto(dep.Id, busca))) SaldosDeposito.Add(s);
            // The empty-state message depends on the case. A search yields a not-found message;
            // without a search, the default warehouse says it has no stock, and any other
            // warehouse points to the transfer button.
            TextoVazioSaldos = string.IsNullOrWhiteSpace(busca)
                ? (dep.Padrao ? "Nenhum produto com saldo no depósito padrão." : "Nenhum produto neste depósito. Use “⇄ Transferir” para mandar mercadoria para cá.")
                : "Nenhum produto encontrado para a busca.";
        }
    }

    [RelayCommand]
    private Task FiltrarTransferencias(string? periodo)
    {
        PeriodoTransferencias = periodo;
        // When the history is not yet showing, this only switches VerHistorico and returns without
        // loading. The load happens only on the path where history is already visible.
        if (!VerHistorico) { VerHistorico = true; return Task.CompletedTask; }   // troca para o histórico e o carrega
        return CarregarDetalheDepositoAsync();
    }

    [RelayCommand]
    private async Task NovoDeposito()
    {
        // Guard for profiles that cannot manage. The error is shown through the dialog helper
        // rather than thrown.
        if (!Sessao.PodeGerenciar) { Dialogo.Erro(new RegraNegocioException("Função não disponível para o perfil Caixa.")); return; }
        var novo = ControleEstoqueDepositoWindow.Pedir("Novo depósito");
        if (novo == null) return;
        // Id 0 is passed to the save call for a new warehouse, while editing passes the existing
        // id. A failed save, reported by Tentar returning false, stops the command before any
        // reload.
        if (!Dialogo.Tentar(() => _ts.SalvarDeposito(0, novo.Value.Nome, novo.Value.Ativo, Sessao.UsuarioId, "Desktop"))) return;
        await CarregarDepositosAsync();
        // After the reload, the new warehouse is selected by trimmed name, ignoring case. If no
        // name matches, the selection made during the reload is kept.
        DepositoSelecionado = Depositos.FirstOrDefault(d => d.Nome.Equals(novo.Value.Nome.Trim(), StringComparison.OrdinalIgnoreCase)) ?? DepositoSelecionado;
    }

    [RelayCommand(CanExecute = nameof(TemDepositoSelecionado))]
    private async Task EditarDeposito()
    {
        // Re-checks the selection because it may have changed since CanExecute was evaluated.
        if (DepositoSelecionado is not { } d) return;
        // The dialog is pre-filled with the current name, active flag and default flag.
        var novo = ControleEstoqueDepositoWindow.Pedir("Editar depósito", d.Nome, d.Ativo, d.Padrao);
        if (novo == null) return;
        if (!Dialogo.Tentar(() => _ts.SalvarDeposito(d.Id, novo.Value.Nome, novo.Value.Ativo, Sessao.UsuarioId, "Desktop"))) return;
        await CarregarDepositosAsync();
    }

    [RelayCommand(CanExecute = nameof(TemDepositoSelecionado))]
    private async Task ExcluirDeposito()
    {
        if (DepositoSelecionado is not { } d) return;
        // Asks for confirmation first; the message warns that deletion requires no balance and no
        // transfer history.
        if (!Dialogo.Confirmar($"Excluir o depósito \"{d.Nome}\"?\n\nSó é possível sem saldo e sem transferências no histórico (nesse caso, inative-o)."))
            return;
        if (!Dialogo.Tentar(() => _ts.ExcluirDeposito(d.Id, Sessao.UsuarioId, "Desktop"))) return;
        // The selection is cleared before reloading so the reload does not look up the deleted id,
        // and it lands on the first warehouse instead.
        DepositoSelecionado = null;
        await CarregarDepositosAsync();
    }

    [RelayCommand]
    private async Task Transferir()
    {
        if (!Sessao.PodeGerenciar) { Dialogo.Erro(new RegraNegocioException("Função não disponível para o perfil Caixa.")); return; }
        // A transfer needs at least two active warehouses in the loaded list; otherwise an
        // explanatory message is shown instead.
        if (Depositos.Count(d => d.Ativo) < 2)
        {
            Dialogo.Info("Para transferir, cadastre outro depósito (botão “＋ Novo” à esquerda): por exemplo “Depósito dos fundos” ou “Câmara fria”.");
            return;
        }
        // A product is pre-filled only while the balances view is showing. In history view,
        // SaldoSelecionado may be stale, so null is passed.
        var prodPedido = VerSaldos ? SaldoSelecionado?.ProdutoId : null;
        // The list is reloaded only when the transfer window returns true.
        if (ControleEstoqueTransferenciaWindow.Abrir(prodPedido, DepositoSelecionado?.Id))
            await CarregarDepositosAsync();
    }

    #endregion

    #region Validade

    [ObservableProperty] private bool _abaValidade;
    [ObservableProperty] private bool _abaPerdas;
    [ObservableProperty] private bool _abaInventario;
    private bool _validadeCarregada, _perdasCarregadas, _inventarioCarregado;

    /// <summary>Filtro, em um campo só, do que esta tela realmente é usada: "o que está para vencer
    /// e preciso dar baixa". O "em 30 dias" leva os itens vencidos junto, não só os que ainda não
    /// venceram.</summary>
    [ObservableProperty] private string? _filtroValidade;
    [ObservableProperty] private string? _buscaLote;

    public ObservableCollection<LoteInfo> Lotes { get; } = new();
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BaixarVencimentoCommand), nameof(AjustarLoteCommand))]
    private LoteInfo? _loteSelecionado;
    /// <summary>
    /// Starts at all zeros so bindings have a value before the first load.
    /// </summary>
    [ObservableProperty] private ResumoControleEstoque _painel = new(0, 0, 0, 0);
    [ObservableProperty] private ResumoValidade? _resumo30;
    [ObservableProperty] private string? _rodapeLotes;
    [ObservableProperty] private string? _textoVazioLotes;

    public string DescricaoFiltroValidade => FiltroValidade switch
    {
        "vencidos" => "Lotes vencidos com saldo",
        "7" => "Lotes que vencem em até 7 dias (inclui vencidos)",
        "30" => "Lotes que vencem em até 30 dias (inclui vencidos)",
        "90" => "Lotes que vencem em até 90 dias (inclui vencidos)",
        "zerados" => "Todos os lotes, inclusive os zerados",
        _ => "Todos os lotes com saldo",
    };

    private Task CarregarValidadeAsync() => ExecutarAsync(CarregarValidadeCoreAsync);

    // ---- Perdas / quebras / avarias -------------------------------------------------------
    // Cadastro mais enxuto do sistema: produto, motivo, quantidade e observação.

    [ObservableProperty] private string? _buscaProdutoPerda;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemProdutoPerda), nameof(InfoProdutoPerda))]
    private Produto? _produtoPerda;

    [ObservableProperty] private OpcaoMotivo? _motivoPerda;
    [ObservableProperty] private string? _qtdPerda;
    [ObservableProperty] private string? _obsPerda;

    [ObservableProperty] private OpcaoLote? _lotePerda;
    [ObservableProperty] private string? _previaPerda;

    [ObservableProperty] private OpcaoMotivo? _filtroMotivo;
    [ObservableProperty] private bool _agruparPorProduto;
    [ObservableProperty] private string? _totalPerdas;

    // ---- Inventário ------------------------------------------------------------------------

    [ObservableProperty] private bool _mostrarEncerrados;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemInventario))]
    private InventarioResumo? _inventarioSelecionado;

    /// <summary>O inventário que a área de trabalho está exibindo agora (o selecionado, ou a cópia
    /// mais atual dele depois de uma ação que recarrega a lista).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InventarioAberto), nameof(TemInventario))]
    private InventarioResumo? _inventarioAtual;

    [ObservableProperty] private FiltroItensInventario _filtroItens = FiltroItensInventario.Todos;
    [ObservableProperty] private string? _rodapeItens;
    [ObservableProperty] private bool _zerarNaoContados;

    [ObservableProperty] private string? _codigoContagem;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemItemContagem))]
    private ItemInventarioInfo? _itemContagem;
    [ObservableProperty] private string? _qtdContagem;
    [ObservableProperty] private bool _somarContagem;
    [ObservableProperty] private string? _statusContagem;
    [ObservableProperty] private bool _statusContagemErro;

    private bool _trocandoSelecao;

    [RelayCommand]
    private async Task FiltrarValidade(string? filtro)
    {
        FiltroValidade = filtro;
        // DescricaoFiltroValidade is a computed property without generated notification, so it is
        // raised by hand after the filter changes.
        OnPropertyChanged(nameof(DescricaoFiltroValidade));
        await CarregarValidadeAsync();
    }

    /// <summary>
    /// Refresh button. It checks the tabs in the same order as CarregarAsync, so Validade is
    /// reloaded when no other tab flag is set.
    /// </summary>
    [RelayCommand]
    private Task Atualizar()
    {
        if (AbaPerdas) return CarregarPerdasAsync();
        if (AbaInventario) return AtualizarInventarioAsync();
        if (AbaDepositos) return CarregarDepositosAsync();
        return CarregarValidadeAsync();
    }

    #endregion
}
