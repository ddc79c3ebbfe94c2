/*
 * Drives the stock-control screen across four areas: warehouses with balances and transfers, lot
 * validity, loss and discard entries, and inventory counting. Commands open modal windows owned by
 * the main window, call TransferenciaServico (_ts) or ControleEstoqueServico (_s), and then reload
 * the affected collections through the Carregar*Async methods. Most writes run inside
 * ExecutarAsync with a label for the failed action; the rest catch the error themselves and pass
 * it to ErroOperacao. The change hooks at the end reload lists when a filter changes, but only
 * once flags such as _perdasCarregadas or _inventarioCarregado are set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class ControleEstoqueViewModel : PaginaViewModel
{
    // ──────────────────────────────── Depósitos e saldos ───────────────
    private readonly TransferenciaServico _ts = new();

    /// <summary>
    /// Warehouse list. Transferir picks transfer destinations from this collection, leaving out the
    /// origin.
    /// </summary>
    public ObservableCollection<DepositoInfo> Depositos { get; } = new();
    public ObservableCollection<SaldoDepositoInfo> SaldosDeposito { get; } = new();
    public ObservableCollection<TransferenciaInfo> Transferencias { get; } = new();

    [ObservableProperty] private string _buscaSaldo = "";
    /// <summary>
    /// Number of days, kept as text, for the transfer history. FiltrarTransferencias sets it,
    /// falling back to "30" when the parameter is null.
    /// </summary>
    [ObservableProperty] private string _periodoTransferencias = "30";
    [ObservableProperty] private string _rodapeDepositos = "";
    [ObservableProperty] private string _rodapeTransferencias = "";
    /// <summary>
    /// Message the view shows when the selected warehouse's balance list is empty.
    /// </summary>
    [ObservableProperty] private string _textoVazioSaldos = "Nenhum produto com saldo neste depósito.";

    // ──────────────────────────────── Validade e lotes ─────────────────
    private readonly ControleEstoqueServico _s = new();
    /// <summary>
    /// Starts true, so Atualizar refreshes only the lot list until this flag is changed; when
    /// false, it reloads the warehouse data instead.
    /// </summary>
    private bool _abaValidade = true;

    public ObservableCollection<LoteInfo> Lotes { get; } = new();

    /// <summary>
    /// Expiry window in days, as text, set by FiltrarValidade with "30" as the fallback.
    /// </summary>
    [ObservableProperty] private string _filtroValidade = "30";
    [ObservableProperty] private string _buscaLote = "";
    [ObservableProperty] private string _rodapeLotes = "";
    [ObservableProperty] private string _textoVazioLotes = "Nenhum lote encontrado.";

    // ──────────────────────────────────── Perdas ───────────────────────
    public IReadOnlyList<OpcaoMotivo> MotivosFormulario { get; } = ControleEstoqueServico.MotivosPerda
        .Select(m => new OpcaoMotivo(m, ControleEstoqueServico.NomeMotivo(m))).ToList();

    /// <summary>
    /// Filter options. The first entry has a null Motivo and stands for every reason; it is
    /// followed by the same reasons the form offers.
    /// </summary>
    public IReadOnlyList<OpcaoMotivo> MotivosFiltro { get; } = new[]
            {
                new OpcaoMotivo(null, "Todos os motivos")
            }
            .Concat(ControleEstoqueServico.MotivosPerda
                .Select(m => new OpcaoMotivo(m, ControleEstoqueServico.NomeMotivo(m))))
            .ToList();

    [ObservableProperty] private string _buscaProdutoPerda = "";
    /// <summary>
    /// Setting this refreshes the loss preview and notifies ProdutoPerdaComLote (see
    /// OnProdutoPerdaChanged).
    /// </summary>
    [ObservableProperty] private Produto? _produtoPerda;
    /// <summary>
    /// Raw text that RegistrarPerda parses, accepting either a comma or a point as the decimal
    /// mark.
    /// </summary>
    [ObservableProperty] private string _qtdPerda = "";
    [ObservableProperty] private string _obsPerda = "";
    [ObservableProperty] private string _previaPerda = "";

    /// <summary>
    /// Lot choices for the loss form; LimparPerda empties it together with the product.
    /// </summary>
    public ObservableCollection<OpcaoLote> LotesPerda { get; } = new();
    public ObservableCollection<PerdaInfo> Perdas { get; } = new();
    public ObservableCollection<PerdaAgrupada> PerdasPorMotivo { get; } = new();

    /// <summary>
    /// The default range is month to date, from the first day of the current month through today,
    /// matching the "mes" case of PeriodoPerdas.
    /// </summary>
    [ObservableProperty] private DateTime _perdaDe = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _perdaAte = DateTime.Today;
    [ObservableProperty] private string _buscaPerdas = "";
    [ObservableProperty] private string _totalPerdas = "";

    // ──────────────────────────────── Inventário ───────────────────────
    public ObservableCollection<InventarioResumo> Inventarios { get; } = new();
    public ObservableCollection<ItemInventarioInfo> ItensInventario { get; } = new();

    /// <summary>
    /// Starts true; NovoInventario switches it off so the list focuses on the new open inventory.
    /// </summary>
    [ObservableProperty] private bool _mostrarEncerrados = true;
    [ObservableProperty] private string _buscaItens = "";
    [ObservableProperty] private string _rodapeItens = "";

    /// <summary>
    /// Barcode, code or name typed for a count. Cleared after every lookup so the next scan starts
    /// on an empty field.
    /// </summary>
    [ObservableProperty] private string _codigoContagem = "";
    [ObservableProperty] private string _qtdContagem = "";
    /// <summary>
    /// When set, a confirmed quantity is added to the item's existing count instead of replacing
    /// it.
    /// </summary>
    [ObservableProperty] private bool _somarContagem;
    /// <summary>
    /// Quick-scan mode: it prefills the quantity with "1" and, through OnLeituraRapidaChanged,
    /// turns on SomarContagem, so each scan adds one unit.
    /// </summary>
    [ObservableProperty] private bool _leituraRapida;
    [ObservableProperty] private string _statusContagem =
        "Leia o código de barras ou digite o código/nome e tecle Enter.";

    /// <summary>
    /// Pairs a reason with its display name. ToString returns Nome so lists show the text; a null
    /// Motivo is used for "all reasons".
    /// </summary>
    public sealed record OpcaoMotivo(MotivoMovimento? Motivo, string Nome)
    {
        public override string ToString() => Nome;
    }

    /// <summary>
    /// Lot option for the loss form. LoteId is nullable, so an option can stand for no specific
    /// lot.
    /// </summary>
    public sealed record OpcaoLote(int? LoteId, string Nome)
    {
        public override string ToString() => Nome;
    }

    #region Depósitos e saldos
    [RelayCommand]
    private async Task FiltrarTransferencias(string? dias)
    {
        // A null command parameter falls back to the 30-day period before the reload.
        PeriodoTransferencias = dias ?? "30";
        await CarregarTransferenciasAsync();
    }

    [RelayCommand]
    private async Task NovoDeposito()
    {
        var janela = new Views.DepositoWindow();
        janela.Owner = System.Windows.Application.Current.MainWindow;
        // Any result other than true, including closing the window, leaves without calling the
        // service.
        if (janela.ShowDialog() != true) return;
        try
        {
            await _ts.CriarDepositoAsync(new Deposito { Codigo = janela.Codigo, Nome = janela.Nome });
            // The list is reloaded before the confirmation so the new warehouse is already visible
            // when the message appears.
            await CarregarDepositosAsync();
            Info("Depósito cadastrado.");
        }
        catch (Exception ex)
        {
            ErroOperacao("cadastrar o depósito", ex);
        }
    }

    /// <summary>
    /// Enabled only while TemDepositoSelecionado allows it; the pattern check below guards the case
    /// where the selection is null anyway.
    /// </summary>
    [RelayCommand(CanExecute = nameof(TemDepositoSelecionado))]
    private async Task EditarDeposito()
    {
        if (DepositoSelecionado is not { } dep) return;
        var janela = new Views.DepositoWindow(dep.Nome);
        janela.Owner = System.Windows.Application.Current.MainWindow;
        if (janela.ShowDialog() != true) return;
        try
        {
            await _ts.RenomearDepositoAsync(dep.DepositoId, janela.Nome);
            await CarregarDepositosAsync();
            Info("Depósito renomeado.");
        }
        catch (Exception ex)
        {
            ErroOperacao("alterar o depósito", ex);
        }
    }

    [RelayCommand(CanExecute = nameof(TemDepositoSelecionado))]
    private async Task ExcluirDeposito()
    {
        if (DepositoSelecionado is not { } dep) return;
        // The user confirms first; the movement check runs only after that.
        if (!Pergunta($"Excluir o depósito \"{dep.Nome}\"?\n\n" +
                      "Só é aceito se não houver saldo nem movimentação.")) return;
        try
        {
            // A warehouse with balance or movements is stopped here with a warning, before
            // ExcluirDepositoAsync is reached.
            if (await _ts.TemMovimentoDepositoAsync(dep.DepositoId))
            {
                Aviso($"O depósito \"{dep.Nome}\" tem saldo ou movimentação — não pode ser excluído.");
                return;
            }

            await _ts.ExcluirDepositoAsync(dep.DepositoId);
            await CarregarDepositosAsync();
            Info("Depósito excluído.");
        }
        catch (Exception ex)
        {
            ErroOperacao("excluir o depósito", ex);
        }
    }

    [RelayCommand]
    private async Task Transferir()
    {
        if (DepositoSelecionado is not { } origem) return;
        // Every warehouse except the origin is a valid destination; with a single warehouse the
        // list is empty and the command stops with a warning.
        var destinos = Depositos.Where(d => d.DepositoId != origem.DepositoId).ToList();
        if (destinos.Count == 0)
        {
            Aviso("Cadastre outro depósito para poder transferir.");
            return;
        }

        // Products are loaded before the dialog opens so the window can offer them for selection.
        var produtos = await _s.BuscarProdutosAsync();
        var janela = new Views.TransferenciaWindow(origem, destinos, produtos);
        janela.Owner = System.Windows.Application.Current.MainWindow;
        if (janela.ShowDialog() != true) return;

        await ExecutarAsync(async () =>
        {
            // The ! operators assume a confirmed dialog always carries a destination and a
            // product.
            await _ts.TransferirAsync(origem.DepositoId,
                janela.DestinoSelecionado!.DepositoId,
                janela.ProdutoSelecionado!.Id,
                janela.QtdInformada, janela.ObsInformada);
            // All three lists are reloaded because a transfer changes balances in two warehouses
            // and adds a history row.
            await CarregarDepositosAsync();
            await CarregarSaldosDepositoAsync();
            await CarregarTransferenciasAsync();
        }, "transferir");
    }
    #endregion

    #region Validade e lotes
    [RelayCommand]
    private async Task Atualizar()
    {
        // Atualiza só a aba em que o usuário está.
        if (_abaValidade)
            await CarregarLotesAsync();
        else
        {
            await CarregarDepositosAsync();
            await CarregarSaldosDepositoAsync();
            await CarregarTransferenciasAsync();
        }
    }

    [RelayCommand]
    private Task FiltrarValidade(string? dias)
    {
        // The command returns the load task directly, so the caller awaits the reload.
        FiltroValidade = dias ?? "30";
        return CarregarLotesAsync();
    }

    [RelayCommand]
    private async Task EntradaLote()
    {
        var produtos = await _s.BuscarProdutosAsync();
        var janela = new Views.EntradaLoteWindow(produtos);
        janela.Owner = System.Windows.Application.Current.MainWindow;
        if (janela.ShowDialog() != true) return;

        await ExecutarAsync(async () =>
        {
            // Registers incoming stock for the chosen product under a lot code and an expiry date,
            // then refreshes the lots.
            await _s.RegistrarEntradaAsync(janela.ProdutoSelecionado!.Id, janela.Lote, janela.Validade,
                janela.Qtd, janela.Obs);
            await CarregarLotesAsync();
        }, "registrar o lote");
    }

    [RelayCommand(CanExecute = nameof(TemLote))]
    private async Task BaixarVencimento()
    {
        if (LoteSelecionado is not { } lt) return;
        // An expired lot is written off as Vencimento; a lot that has not yet expired is written
        // off as Quebra.
        var motivo = lt.Vencido ? MotivoMovimento.Vencimento : MotivoMovimento.Quebra;
        // The note records the lot, its expiry as dd/MM/yyyy and the situation text, so the loss
        // entry shows why it was made.
        var obs = $"Lote {lt.Lote} — validade {lt.Validade:dd/MM/yyyy} ({lt.SituacaoTexto})";

        await ExecutarAsync(async () =>
        {
            // The whole remaining lot quantity (lt.Qtd) is written off against that lot.
            await _s.RegistrarPerdaAsync(lt.ProdutoId, lt.Qtd, motivo, obs, lt.LoteId);
            await CarregarLotesAsync();
        }, "registrar a baixa");
    }

    [RelayCommand(CanExecute = nameof(TemLote))]
    private async Task AjustarLote()
    {
        if (LoteSelecionado is not { } lt) return;
        // The dialog receives a "product — lot" label and the current quantity; AjustarAsync then
        // sets the lot to NovaQtd.
        var janela = new Views.AjusteLoteWindow($"{lt.Produto} — lote {lt.Lote}", lt.Qtd);
        janela.Owner = System.Windows.Application.Current.MainWindow;
        if (janela.ShowDialog() != true) return;

        await ExecutarAsync(async () =>
        {
            await _s.AjustarAsync(lt.ProdutoId, janela.NovaQtd, janela.Obs, lt.LoteId);
            await CarregarLotesAsync();
        }, "ajustar a quantidade");
    }

    [RelayCommand]
    private async Task ExportarLotes(string? formato)
    {
        try
        {
            // Base name in the temp folder with a yyyyMMdd stamp and no extension; each Exportador
            // call returns the final path that is then opened.
            var caminho = Path.Combine(Path.GetTempPath(),
                $"Lotes_Validade_{DateTime.Today:yyyyMMdd}");
            // "CSV" and "PDF" are matched exactly; any other value, including null, exports to
            // Excel.
            if (formato == "CSV") caminho = Exportador.ExportarCsv(_validadeCol, caminho);
            else if (formato == "PDF") caminho = Exportador.ExportarPdf(_validadeCol, caminho, "Lotes por validade", "Lotes");
            else caminho = Exportador.ExportarExcel(_validadeCol, caminho, "Lotes");
            Exportador.AbrirArquivo(caminho);
        }
        catch (Exception ex)
        {
            ErroOperacao("exportar a planilha", ex);
        }
    }
    #endregion

    #region Perdas e descarte
    [RelayCommand]
    private async Task BuscarProdutoPerda()
    {
        var produtos = await _s.BuscarProdutosAsync();
        // Selecionar returns null when the user closes the chooser without picking, in which case
        // the form stays as it was.
        var escolhido = Selecionar("Selecionar produto", null,
            produtos, $"Perda do último mês: {PerdaDe:dd/MM} a {PerdaAte:dd/MM}");
        if (escolhido != null) DefinirProdutoPerda(escolhido);
    }

    [RelayCommand]
    private async Task RegistrarPerda()
    {
        // Checks run in order: product, then quantity, then lot, and the first failure stops the
        // command.
        if (ProdutoPerda is null)
        {
            Aviso("Selecione o produto.");
            return;
        }

        // A comma becomes a point before an invariant parse, so "2,5" gives 2.5; "1.234,5" becomes
        // "1.234.5" and is rejected. Zero and negative values are rejected too.
        if (!decimal.TryParse(QtdPerda.Trim().Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture, out var qtd) || qtd <= 0)
        {
            Aviso("Informe uma quantidade maior que zero.");
            return;
        }

        if (LoteEscolhido is not { } lote)
        {
            Aviso("Informe o lote.");
            return;
        }

        await ExecutarAsync(async () =>
        {
            // MotivoPerda!.Motivo!.Value assumes a specific reason is chosen, not the null "all
            // reasons" option.
            await _s.RegistrarPerdaAsync(ProdutoPerda.Id, qtd, MotivoPerda!.Motivo!.Value,
                ObsPerda, lote.LoteId);
            // The form is cleared before the reload, so the fields reset even while the list is
            // still loading.
            LimparPerda();
            await CarregarPerdasAsync();
            Info("Perda registrada — o estoque já foi baixado.");
        }, "registrar a perda");
    }

    [RelayCommand]
    private void LimparPerda()
    {
        // Setting the product to null runs OnProdutoPerdaChanged, which recalculates the preview.
        ProdutoPerda = null;
        QtdPerda = "";
        ObsPerda = "";
        BuscaProdutoPerda = "";
        LotesPerda.Clear();
    }

    [RelayCommand]
    private void PeriodoPerdas(string? tipo)
    {
        var hoje = DateTime.Today;
        // "mes" and any unknown or null value give month to date; "30" gives the last 30 days;
        // "anoPassado" gives the whole previous calendar year; "ano" gives year to date.
        switch (tipo)
        {
            case "mes":
                PerdaDe = new DateTime(hoje.Year, hoje.Month, 1);
                PerdaAte = hoje;
                break;
            case "30": PerdaDe = hoje.AddDays(-30); PerdaAte = hoje; break;
            case "anoPassado":
                PerdaDe = new DateTime(hoje.Year - 1, 1, 1);
                PerdaAte = new DateTime(hoje.Year - 1, 12, 31);
                break;
            case "ano":
                PerdaDe = new DateTime(hoje.Year, 1, 1);
                PerdaAte = hoje;
                break;
            default:
                PerdaDe = new DateTime(hoje.Year, hoje.Month, 1);
                PerdaAte = hoje;
                break;
        }

        // The load is started but not awaited, so the command returns while the list refreshes.
        _ = CarregarPerdasAsync();
    }

    [RelayCommand]
    private async Task ExportarPerdas(string? formato)
    {
        try
        {
            // Fixed file name in the temp folder, with no date stamp, unlike the lot export.
            var caminho = Path.Combine(Path.GetTempPath(), "Perdas");
            if (formato == "CSV") caminho = Exportador.ExportarCsv(_perdasCol, caminho);
            else if (formato == "PDF") caminho = Exportador.ExportarPdf(_perdasCol, caminho, "Perdas e descartes", "Perdas");
            else caminho = Exportador.ExportarExcel(_perdasCol, caminho, "Perdas");
            Exportador.AbrirArquivo(caminho);
        }
        catch (Exception ex)
        {
            ErroOperacao("exportar a planilha", ex);
        }
    }
    #endregion

    #region Inventário
    [RelayCommand]
    private async Task FiltrarItens(string? tipo)
    {
        // A null parameter becomes an empty filter before the items are reloaded.
        FiltroItens = tipo ?? "";
        await CarregarItensAsync();
    }

    [RelayCommand]
    private async Task NovoInventario()
    {
        var resp = System.Windows.MessageBox.Show(
            "Congelar o estoque agora para um novo inventário?\n\n" +
            "A partir deste momento continuam sendo registradas entradas, vendas e perdas — " +
            "a granel a contagem entra em modo parcial para não travar a loja. " +
            "As divergências serão ajustadas após a apuração final.",
            Titulo, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question);
        // Only OK continues; Cancel or closing the box aborts without freezing anything.
        if (resp != System.Windows.MessageBoxResult.OK) return;

        await ExecutarAsync(async () =>
        {
            // Freezes current stock for a new inventory under the logged-in user and returns how
            // many products were included.
            var qtd = await _s.CongelarInventarioAsync(SessaoAtual.UsuarioLogado!.Id);
            // Switching off closed inventories can itself trigger a reload through
            // OnMostrarEncerradosChanged; the explicit reload follows either way.
            MostrarEncerrados = false;
            await CarregarInventariosAsync();
            // The message is shown only if the reload left a current inventory.
            if (InventarioAtual != null)
                Info($"Inventário #{InventarioAtual.InventarioId} congelado — {qtd} produtos. " +
                     "A contagem entra em modo parcial, a granel.");
        }, "congelar o estoque");
    }

    [RelayCommand]
    private async Task LocalizarContagem()
    {
        var inv = InventarioAtual;
        if (inv == null)
        {
            Aviso("Selecione o inventário para localizar a contagem.");
            return;
        }

        // An empty entry only resets the prompt and the field, with no search.
        var busca = CodigoContagem.Trim();
        if (string.IsNullOrEmpty(busca))
        {
            StatusContagem = "Leia o código de barras ou digite o código/nome e tecle Enter.";
            CodigoContagem = "";
            return;
        }

        // Passes both the digits-only form of the text, for barcodes, and the raw text, for code
        // or name lookups.
        var item = await _s.ProcurarItemAsync(inv.InventarioId,
            Sessao.SomenteNumeros(busca), busca);
        await ApresentarItemAsync(item);
    }

    /// <summary>Escolhe o produto e mostra o item do inventário, ou avisa.</summary>
    private async Task ApresentarItemAsync(ItemInventarioInfo? item)
    {
        // The search field is cleared on every outcome, found or not.
        CodigoContagem = "";
        if (item == null)
        {
            QtdContagem = "";
            // Without a current inventory the status asks the user to pick one; otherwise the
            // status is kept here and replaced just below.
            StatusContagem = item == null && InventarioAtual == null
                ? "Selecione o inventário na lista para contar."
                : StatusContagem;
            if (InventarioAtual != null)
                StatusContagem = "Produto não consta neste inventário — "
                    + "verifique se o estoque já foi congelado depois do cadastro.";
            return;
        }

        // A found item becomes the selection, and the quantity is prefilled with "1" only in
        // quick-scan mode.
        ItemSelecionado = item;
        QtdContagem = LeituraRapida
            ? "1"
            : "";
        // The status shows the product, its system stock and either the count so far or "ainda não
        // contado".
        StatusContagem = $"{item.Produto} — estoque {item.EstoqueSistemaTexto}, " +
                         $"{(item.Contado ? "contado " + item.QtdContada + " " + item.Unidade : "ainda não contado")}.";
        // Hands focus back through the FocarCampo callback when one is set.
        FocarCampo?.Invoke();
    }

    [RelayCommand]
    private async Task ConfirmarContagem()
    {
        if (ItemSelecionado is not { } item)
        {
            Aviso("Localize o produto pelo código, nome ou selecionando na lista.");
            return;
        }

        // Same parsing as for losses, but zero is accepted here because a count of nothing is
        // valid.
        if (!decimal.TryParse(QtdContagem.Trim().Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture, out var qtd) || qtd < 0)
        {
            Aviso("Informe uma quantidade válida (zero ou mais).");
            return;
        }

        var produto = item.Produto;
        // Adds only when the item already has a count. Example: counted 4, add mode on, typed 1,
        // so 5 is saved.
        if (SomarContagem && item.Contado == true)
            qtd += item.QtdContada;

        try
        {
            // The saved value is the final total, not a delta.
            await _s.ContarItemAsync(item.ItemInventarioId, qtd, SessaoAtual.UsuarioLogado!.Id);
            StatusContagem = $"Contado: {produto} = {qtd} {item.Unidade}";
            QtdContagem = LeituraRapida ? "1" : "";
            CodigoContagem = "";
            // The selection is cleared so the next scan starts a new lookup.
            ItemSelecionado = null;
            await CarregarItensAsync();
        }
        catch (Exception ex)
        {
            ErroOperacao("registrar a contagem", ex);
        }

        // Focus is returned even when saving failed, so the operator can retry at once.
        FocarCampo?.Invoke();
    }

    [RelayCommand]
    private async Task LimparContagem(ItemInventarioInfo? item)
    {
        // Acts on the item passed as the command parameter, not on ItemSelecionado.
        if (item is null) return;
        if (!Pergunta($"Zerar a contagem de \"{item.Produto}\"?\n\nA linha volta a contar como pendente.")) return;
        try
        {
            await _s.LimparContagemAsync(item.ItemInventarioId);
            StatusContagem = $"Contagem zerada: {item.Produto}";
            FocarCampo?.Invoke();
            await CarregarItensAsync();
        }
        catch (Exception ex)
        {
            ErroOperacao("zerar a contagem", ex);
        }
    }

    [RelayCommand]
    private void CancelarSelecaoContagem()
    {
        QtdContagem = "";
        CodigoContagem = "";
        ItemSelecionado = null;
        // Resets the count fields and moves focus to the item list through FocusItens.
        StatusContagem = "Selecione um item na lista de pendentes.";
        FocusItens();
    }

    [RelayCommand]
    private async Task FinalizarInventario()
    {
        var inv = InventarioAtual;
        // Returns without a message when there is no current inventory or when its Congelado flag
        // is set.
        if (inv == null || inv.Congelado) return;
        // Uncounted items are reported in the confirmation, since they are settled as zero.
        var pendentes = await _s.ContarPendentesAsync(inv.InventarioId);
        var msg = pendentes > 0
            ? $"Ainda há {pendentes} produtos não contados (contarão como zero).\n\n"
            : "";
        msg += "Ao apurar, o sistema faz os ajustes de estoque necessários. Continuar?";
        if (!Pergunta(msg))
            return;

        // Formats one adjustment line. A null system stock prints "desconhecido"; stock 12.5,
        // count 10 and product P give "12.5 → contado 10 (P)", with the current culture's decimal
        // mark.
        var contar = new Func<decimal?, decimal, string, string>((atual, contado, produto) =>
            (atual?.ToString("0.###") ?? "desconhecido") + " → contado " + contado + " (" + produto + ")");
        // The items are copied before the settlement so the catch block can compare them with what
        // is stored afterwards.
        var itensInv = ItensInventario.ToList();

        await ExecutarAsync(async () =>
        {
            try
            {
                var ajustes = await _s.FinalizarInventarioAsync(inv.InventarioId,
                    SessaoAtual.UsuarioLogado!.Id);

                // An empty adjustment list means every count matched; otherwise each adjusted
                // product is listed.
                if (ajustes.Count == 0)
                    Info("Inventário apurado — tudo bateu, nenhum ajuste necessário.");
                else
                    Aviso("Inventário apurado — " + ajustes.Count + " produtos com ajuste de estoque:\n\n" +
                          string.Join(",\n", ajustes.Select(a => contar(a.EstoqueSistema, a.QtdContada, a.Produto))));
                await CarregarInventariosAsync();
            }
            catch
            {
                // Apuração falhou: os ajustes podem ter sido gravados sem o
                // inventário fechar. Mostra o antes/depois do que de fato
                // aconteceu para o usuário conferir antes de repetir.
                var depois = await _s.ItensInventarioAsync(inv.InventarioId);
                string resumo;
                // Zip pairs the rows by position and stops at the shorter list. Rows whose system
                // stock changed show "before → after (product)"; the others show "product :
                // stock".
                var mudou = itensInv.Zip(depois,
                    (antes, dep) => antes.EstoqueSistema != dep.EstoqueSistema
                            ? antes.EstoqueSistemaTexto + " → " + dep.EstoqueSistemaTexto + " (" + dep.Produto + ")"
                            : antes.Produto + " : " + dep.EstoqueSistemaTexto).ToList();
                resumo = string.Join(",\n", mudou);
                Aviso("Não foi possível apurar o inventário — estoque NÃO foi alterado.\n\n" +
                      "O que está no banco agora:\n" + resumo,
                    titulo: "Inventário");
                // Rethrowing lets ExecutarAsync report the failure as well.
                throw; // a finalização em si falhou; o ExecutarAsync mostra o erro completo também
            }
        }, "apurar o inventário");
    }

    [RelayCommand]
    private async Task CancelarInventario()
    {
        var inv = InventarioAtual;
        // Same guard as FinalizarInventario: nothing happens without a current inventory or when
        // Congelado is set.
        if (inv == null || inv.Congelado) return;
        if (!Pergunta($"Cancelar o inventário #{inv.InventarioId}?\n\n" +
                      "Nenhum estoque será ajustado e as contagens informadas serão descartadas."))
            return;

        await ExecutarAsync(async () =>
        {
            // Cancelling discards the counts and adjusts no stock, as the confirmation text
            // states.
            await _s.CancelarInventarioAsync(inv.InventarioId);
            Info("Inventário cancelado.");
            await CarregarInventariosAsync();
        }, "cancelar o inventário");
    }

    [RelayCommand]
    private async Task ExportarInventario(string? formato)
    {
        try
        {
            var caminho = Path.Combine(Path.GetTempPath(), "Inventario");
            // Same format choice as the other exports; here the Excel sheet is named "Inventario".
            if (formato == "CSV") caminho = Exportador.ExportarCsv(_invCol, caminho);
            else if (formato == "PDF") caminho = Exportador.ExportarPdf(_invCol, caminho, "Inventário de estoque", "Inventário");
            else caminho = Exportador.ExportarExcel(_invCol, caminho, "Inventario");
            Exportador.AbrirArquivo(caminho);
        }
        catch (Exception ex)
        {
            ErroOperacao("exportar a planilha", ex);
        }
    }
    #endregion

    /// <summary>
    /// Keeps the preview and the lot-dependent state in step with the chosen product.
    /// </summary>
    partial void OnProdutoPerdaChanged(Produto? value)
    {
        AtualizarPreviaPerda();
        OnPropertyChanged(nameof(ProdutoPerdaComLote));
    }

    partial void OnQtdPerdaChanged(string value) => AtualizarPreviaPerda();

    partial void OnPerdaDeChanged(DateTime value)
    {
        // Each loss filter reloads only after the first load, tracked by _perdasCarregadas; the
        // same guard is used in the three hooks below.
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnPerdaAteChanged(DateTime value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnFiltroMotivoChanged(OpcaoMotivo? value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnBuscaPerdasChanged(string value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnMostrarEncerradosChanged(bool value)
    {
        // Reloads the inventory list only once it has been loaded at least once.
        if (_inventarioCarregado) _ = CarregarInventariosAsync();
    }

    partial void OnInventarioSelecionadoChanged(InventarioResumo? value)
    {
        // While _trocandoSelecao is set, selection changes do not reach AoSelecionarInventario.
        if (!_trocandoSelecao) AoSelecionarInventario(value);
    }

    partial void OnBuscaItensChanged(string value)
    {
        // Item searches reload only while an inventory is current.
        if (InventarioAtual != null) _ = CarregarItensAsync();
    }

    partial void OnLeituraRapidaChanged(bool value)
    {
        // Turning quick scan on forces add mode; turning it off leaves SomarContagem as it is.
        if (value) SomarContagem = true;
    }
}
