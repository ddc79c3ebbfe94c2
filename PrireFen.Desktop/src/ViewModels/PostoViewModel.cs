using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Posto de combustível: quatro abas (Pista, Abastecimentos, Medição de tanques, LMC)
/// mais Cadastros. A automação das bombas NÃO é integrada: o abastecimento é registrado à mão.
/// </summary>
public partial class PostoViewModel : PaginaViewModel
{
    /// <summary>
    /// One service instance per view model: every load and action below goes through it, run on a
    /// worker thread with Task.Run.
    /// </summary>
    private readonly PostoServico _s = new();

    public const string AvisoAutomacao = "Automação das bombas: não integrada";

    // ---- Abas ----
    [ObservableProperty] private bool _abaPista = true;
    [ObservableProperty] private bool _abaAbastecimentos;
    [ObservableProperty] private bool _abaTanques;
    [ObservableProperty] private bool _abaLmc;
    [ObservableProperty] private bool _abaCadastros;
    /// <summary>
    /// Re-entry guard for TrocarAbaAsync. While it is true, further tab changes do not start a
    /// second load; the running loop picks them up instead.
    /// </summary>
    private bool _trocandoAba;

    // ---- Pista ----
    [ObservableProperty] private PainelPosto? _painel;
    [ObservableProperty] private bool _semCadastro;
    public ObservableCollection<NivelTanque> Niveis { get; } = new();

    // ---- Abastecimentos ----
    public ObservableCollection<Bico> Bicos { get; } = new();
    public ObservableCollection<Cliente> Clientes { get; } = new();
    [ObservableProperty] private Bico? _bicoSelecionado;
    [ObservableProperty] private bool _modoValor = true;
    [ObservableProperty] private bool _modoLitros;
    [ObservableProperty] private bool _modoEncerrante;
    [ObservableProperty] private string _quantia = "";
    [ObservableProperty] private string _placa = "";
    [ObservableProperty] private string _km = "";
    [ObservableProperty] private Cliente? _clienteSelecionado;
    [ObservableProperty] private bool _afericao;
    [ObservableProperty] private string _previa = "";
    [ObservableProperty] private bool _previaErro;
    [ObservableProperty] private string? _ultimoRegistro;
    [ObservableProperty] private int? _ultimoPendenteId;

    /// <summary>
    /// Label for the amount field. Value mode wins when flags overlap, and Encerrante is the
    /// fallback when neither Value nor Litres is set.
    /// </summary>
    public string RotuloQuantia => ModoValor ? "VALOR (R\u2060$)" : ModoLitros ? "LITROS" : "ENCERRANTE FINAL DO BICO";

    /// <summary>
    /// Litres is checked first, then Encerrante; Value is the fallback when no flag is set.
    /// </summary>
    private ModoAbastecimento Modo => ModoLitros ? ModoAbastecimento.Litros : ModoEncerrante ? ModoAbastecimento.Encerrante : ModoAbastecimento.Valor;

    /// <summary>
    /// Builds the preview text shown before saving. The cascade is: no nozzle, then blank amount
    /// (price and current meter reading only), then unparsable number, then a full calculation.
    /// PreviaErro marks the text as an error for the view.
    /// </summary>
    private void AtualizarPrevia()
    {
        var bico = BicoSelecionado;
        if (bico is null)
        {
            // An empty Bicos list means nothing is registered, so the text points to Cadastros
            // instead of asking for a choice.
            Previa = Bicos.Count == 0 ? "Nenhum bico ativo. Cadastre tanques e bicos na aba Cadastros." : "Escolha o bico.";
            PreviaErro = false;
            return;
        }
        var produto = bico.Tanque?.Produto;
        // A nozzle without a tank or product gets price 0, which the blank-amount branch flags as
        // missing price.
        var preco = produto?.PrecoVenda ?? 0m;
        var unidade = produto?.Unidade ?? "L";
        if (string.IsNullOrWhiteSpace(Quantia))
        {
            Previa = $"{produto?.Nome} · R$ {preco:N3}/{unidade} · encerrante atual {bico.EncerranteAtual:N3}";
            PreviaErro = preco <= 0;
            if (preco <= 0) Previa += " · SEM PREÇO: defina em Cadastros";
            return;
        }
        // Numero.TentarLer decides what counts as a number; anything it rejects stops here before
        // the calculation runs.
        if (!Numero.TentarLer(Quantia, out var q))
        {
            Previa = "Número inválido.";
            PreviaErro = true;
            return;
        }
        try
        {
            // The calculation itself lives in the service. A business-rule failure is not thrown
            // to the user: its message becomes the preview, flagged as an error.
            var calculo = PostoServico.Calcular(Modo, q, preco, bico.EncerranteAtual);
            // Litres and prices use three decimals (N3), the total uses two (N2).
            Previa = $"{calculo.Litros:N3} {unidade} × R$ {calculo.PrecoLitro:N3} = R$ {calculo.Total:N2}   ·   encerrante {calculo.EncerranteInicial:N3} → {calculo.EncerranteFinal:N3}";
            PreviaErro = false;
        }
        catch (PrireFen.Dominio.RegraNegocioException erro)
        {
            Previa = erro.Message;
            PreviaErro = true;
        }
    }

    // ---- Cobrança pendente / histórico ----
    [ObservableProperty] private LinhaAbastecimento? _pendenteSelecionado;
    [ObservableProperty] private string _resumoPendentes = "";
    [ObservableProperty] private string _resumoMarcados = "";
    [ObservableProperty] private bool _verHistorico;
    /// <summary>
    /// The history range defaults to today only.
    /// </summary>
    [ObservableProperty] private DateTime _historicoDe = DateTime.Today;
    [ObservableProperty] private DateTime _historicoAte = DateTime.Today;

    [ObservableProperty] private OpcaoStatusAbastecimento _statusFiltro;
    [ObservableProperty] private string _resumoHistorico = "";

    // ---- Medição de tanques ----
    [ObservableProperty] private DateTime _dataMedicao = DateTime.Today;
    [ObservableProperty] private Tanque? _tanqueMedicao;
    [ObservableProperty] private OpcaoMomentoMedicao _momentoSelecionado;
    [ObservableProperty] private string _volumeMedicao = "";
    [ObservableProperty] private string _obsMedicao = "";
    [ObservableProperty] private string _resumoNiveis = "";

    // ---- LMC ----
    [ObservableProperty] private Produto? _lmcProduto;
    [ObservableProperty] private DateTime _lmcData = DateTime.Today;
    [ObservableProperty] private LmcPagina? _pagina;
    [ObservableProperty] private string _lmcObservacao = "";
    [ObservableProperty] private string _tolerancia = "";
    /// <summary>
    /// The export range starts on the 1st of the current month and ends today. On the first day of
    /// a month both ends are the same day.
    /// </summary>
    [ObservableProperty] private DateTime _exportarDe = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _exportarAte = DateTime.Today;
    private bool _carregandoLmc;

    // ---- Cadastros ----
    [ObservableProperty] private bool _cadCombustiveis = true;
    [ObservableProperty] private bool _cadTanques;
    [ObservableProperty] private bool _cadBicos;

    [ObservableProperty] private Produto? _combustivelSelecionado;
    [ObservableProperty] private string _precoEdicao = "";
    [ObservableProperty] private string _anpEdicao = "";
    [ObservableProperty] private CombustivelModelo _modeloSelecionado;
    [ObservableProperty] private string _precoModelo = "";
    [ObservableProperty] private string _anpModelo = "";
    [ObservableProperty] private string _estoqueModelo = "";

    [ObservableProperty] private Tanque? _tanqueSelecionado;
    [ObservableProperty] private int _tanqueEdicaoId;
    [ObservableProperty] private string _tanqueNumero = "";
    [ObservableProperty] private Produto? _tanqueProduto;
    [ObservableProperty] private string _tanqueCapacidade = "";
    [ObservableProperty] private bool _tanqueAtivo = true;

    [ObservableProperty] private Bico? _bicoCadSelecionado;
    [ObservableProperty] private int _bicoEdicaoId;
    [ObservableProperty] private string _bicoNumero = "";
    [ObservableProperty] private string _bicoBomba = "";
    [ObservableProperty] private Tanque? _bicoTanque;
    [ObservableProperty] private string _bicoEncerrante = "";
    [ObservableProperty] private bool _bicoAtivo = true;

    public string TextoAutomacao => AvisoAutomacao;
    public bool PodeGerenciar => Sessao.PodeGerenciar;
    public bool EhAdministrador => Sessao.EhAdministrador;
    public bool ModuloAtivo => Modulos.Ativo("posto");
    public override string Titulo => "Posto de combustível";
    public override string Descricao => "Pista, abastecimentos, medição de tanques e LMC · automação das bombas não integrada (registro manual)";

    /// <summary>Devolve o foco para o campo da quantia (abastecimento na hora).</summary>
    public event Action? FocarQuantia;

    /// <summary>
    /// Sets backing fields directly, not the generated properties, so no change handlers fire
    /// during construction. Momentos, Modelos and StatusOpcoes must each have at least one entry,
    /// or [0] throws.
    /// </summary>
    public PostoViewModel()
    {
        _momentoSelecionado = Momentos[0];
        _modeloSelecionado = Modelos[0];
        _anpModelo = Modelos[0].CodigoAnp ?? "";
        _statusFiltro = StatusOpcoes[0];
    }

    /// <summary>
    /// Tab radio buttons change several IsChecked values in a row, and each one would trigger a
    /// load. Only the first call proceeds.
    /// </summary>
    private async Task TrocarAbaAsync()
    {
        // Vários IsChecked movem junto (mutuamente exclusivos): carrega uma vez, a última.
        if (_trocandoAba) return;
        _trocandoAba = true;
        try
        {
            // Yields first so the remaining IsChecked updates land before the active tab is read.
            await Task.Yield();
            int aba;
            // Reloads until the tab stops changing. Example: Tanques is clicked (2), then LMC is
            // clicked during that load; AbaAtual is now 3, so the loop runs again and loads LMC.
            do
            {
                aba = AbaAtual;
                await ExecutarAsync(CarregarAbaAsync);
            } while (AbaAtual != aba);
        }
        finally { _trocandoAba = false; }
    }

    /// <summary>
    /// Same priority order as CarregarAbaAsync; 0 (Pista) when no other tab flag is set.
    /// </summary>
    private int AbaAtual => AbaAbastecimentos ? 1 : AbaTanques ? 2 : AbaLmc ? 3 : AbaCadastros ? 4 : 0;

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        // ModuloAtivo is computed, so it has to be re-announced for the view to re-read it.
        OnPropertyChanged(nameof(ModuloAtivo));
        // Users who cannot manage are moved off LMC and Cadastros before anything loads.
        if (!Sessao.PodeGerenciar && (AbaLmc || AbaCadastros)) AbaPista = true;
        await CarregarBicosEClientesAsync(recarregarClientes: true);
        await CarregarAbaAsync();
    });

    /// <summary>
    /// Pista is the fallback, so a state with no tab flag set still loads something.
    /// </summary>
    private Task CarregarAbaAsync() => AbaAbastecimentos ? CarregarAbastecimentosAsync()
        : AbaTanques ? CarregarTanquesAsync()
        : AbaLmc ? CarregarLmcAsync()
        : AbaCadastros ? CarregarCadastrosAsync()
        : CarregarPistaAsync();

    /// <summary>
    /// The tab is switched before raising FocarQuantia so the field is on the visible tab.
    /// </summary>
    [RelayCommand] private void LancarAbastecimento() { AbaAbastecimentos = true; FocarQuantia?.Invoke(); }
    [RelayCommand] private Task Atualizar() => ExecutarAsync(async () => { await CarregarBicosEClientesAsync(recarregarClientes: true); await CarregarAbaAsync(); });

    /// <summary>Recarrega sem o caixa ocupado e sem avisar em pop-up.</summary>
    public async Task AtualizarSilenciosoAsync()
    {
        // Skips while another load runs, and on tabs that have no periodic refresh.
        if (Carregando || (!AbaPista && !AbaAbastecimentos)) return;
        try
        {
            // Pista only needs its panel. Abastecimentos refreshes nozzles and pending items but
            // keeps the client list.
            if (AbaPista) { await CarregarPistaAsync(); return; }
            await CarregarBicosEClientesAsync(recarregarClientes: false);
            await CarregarPendentesAsync();
        }
        catch { /* falha silenciosa: a próxima atualização tenta de novo */ }
    }

    // ---------- Pista ----------
    private async Task CarregarPistaAsync()
    {
        // The panel query runs off the UI thread; the assignments after the await update the bound
        // properties.
        var painel = await Task.Run(() => _s.Painel());
        Painel = painel;
        // With no nozzles the Pista tab shows the empty-registration state.
        SemCadastro = painel.Bicos.Count == 0;
        Recarregar(Niveis, painel.Tanques);
    }

    [RelayCommand]
    private void AbastecerNoBico(BicoPainel? card)
    {
        if (card is null) return;
        AbaAbastecimentos = true;
        // Selects the matching instance from Bicos, not the card's object, so the combo box
        // selection matches. It is null if that nozzle is not in the list.
        BicoSelecionado = Bicos.FirstOrDefault(b => b.Id == card.Bico.Id);
        FocarQuantia?.Invoke();
    }

    [RelayCommand]
    private Task CobrarDoBico(BicoPainel? card) => ExecutarAsync(async () =>
    {
        // A card without a pending sale has nothing to charge.
        if (card is null || card.Venda is null) return;
        var confirma = Dialogo.Pergunta(
            $"Cobrar o abastecimento já feito no Bico {card.Bico.Numero}?\n\n{card.Venda.CriadoEm.ToLocalTime():HH:mm} · {card.Combustivel}");
        // The dialog returns a nullable bool: cancel (null) and No (false) both abort.
        if (confirma is null || confirma.Value is false) return;
        // Marks that sale as sold, then reloads the panel so the card no longer shows it.
        await Task.Run(() => _s.Conferir(card.Venda.Id));
        Notificar("Abastecimento marcado como vendido.");
        await CarregarPistaAsync();
    });

    [RelayCommand]
    private void IrParaCadastros()
    {
        // Without manage permission the tab is never opened, only a message is shown.
        if (!Sessao.PodeGerenciar) { Dialogo.Info("Peça a um gerente para cadastrar tanques e bicos."); return; }
        AbaCadastros = true;
    }
}
