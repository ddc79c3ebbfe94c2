/*
 * Drives the orders screen, which has three tabs: open tabs and tables (comandas), counter and
 * delivery orders, and the kitchen board. Each tab loads its list from PedidoServico on a
 * background thread and restores its selection by id after every reload. Selecting a card or row
 * loads that order into Atual, and the detail panel's computed properties read from Atual.
 * Operator commands call the service inside Task.Run and then use RecarregarAsync to refresh both
 * the list and the detail. A 5-second DispatcherTimer runs only while Visivel is true and
 * refreshes silently through the _silencioso flag. The _recarregando flag stops selection handlers
 * from reloading when the code changes the selection itself.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dados.Relatorios;
using PrireFen.Desktop.Perifericos;
using PrireFen.Desktop.Servidor;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;
using TipoDisp = PrireFen.Dominio.TipoDispositivo;

namespace PrireFen.Desktop.ViewModels;

public partial class PedidosViewModel : PaginaViewModel
{
    /// <summary>
    /// Counts timer ticks. Only the comandas and pedidos tabs use it, to act on every third tick.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// True only while TickAsync is running. Rodar reads it to skip ExecutarAsync during automatic
    /// refreshes.
    /// </summary>
    private bool _silencioso;

    public override string Titulo => "Comandas e pedidos";
    public override string Descricao => "Comandas, mesas, balcão, delivery e cozinha";
    /// <summary>
    /// Raised with a field key so the view can move keyboard focus. This class only raises it with
    /// "numero" or "item".
    /// </summary>
    public event Action<string>? Focar;

    /// <summary>
    /// One service instance serves every load and command. Each call to it is wrapped in Task.Run
    /// so the UI thread is not blocked.
    /// </summary>
    private readonly PedidoServico _s = new();
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so TickAsync can update the bound collections
    /// directly after its awaits.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public PedidosViewModel()
    {
        // Async lambda handler. TickAsync catches its own exceptions, so a failed refresh does not
        // escape the timer.
        _timer.Tick += async (_, _) => await TickAsync();
        // SemItens is computed from the collection. Clear and Add do not raise a property change
        // for it, so this handler re-notifies it.
        ItensAtual.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SemItens));
    }

    /// <summary>
    /// Changing Aba re-notifies the three radio-style booleans and MostrarDetalhe, which hides the
    /// detail panel on the kitchen tab.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AbaComandas), nameof(AbaPedidos), nameof(AbaCozinha), nameof(MostrarDetalhe))]
    private int _aba = 0;                       // 0 comandas · 1 pedidos · 2 cozinha

    private bool _visivel;
    /// <summary>
    /// Set by CarregarAsync from Modulos.Ativo("pedidos"). While it is true, TickAsync does
    /// nothing.
    /// </summary>
    [ObservableProperty] private bool _moduloDesligado;

    /// <summary>
    /// Radio-button pattern: setting true selects the tab, and setting false is ignored. This way,
    /// unchecking the previous button does not change Aba.
    /// </summary>
    public bool AbaComandas { get => Aba == 0; set { if (value) Aba = 0; } }
    public bool AbaPedidos { get => Aba == 1; set { if (value) Aba = 1; } }
    public bool AbaCozinha { get => Aba == 2; set { if (value) Aba = 2; } }

    /// <summary>
    /// The task is not awaited, so the loads for the new tab run in the background after the setter
    /// returns.
    /// </summary>
    partial void OnAbaChanged(int value) => TrocarAbaAsync();

    public bool Visivel
    {
        get => _visivel;
        // Every assignment starts or stops the timer, so the automatic refresh runs only while the
        // page is shown.
        set { _visivel = value; if (value) _timer.Start(); else _timer.Stop(); }
    }

    public override async Task CarregarAsync()
    {
        // The module flag is read again on each page load, before the current tab is loaded.
        ModuloDesligado = !Modulos.Ativo("pedidos");
        await TrocarAbaAsync();
    }

    private async Task TrocarAbaAsync()
    {
        // For tab 0 the comanda list is reloaded, then the selected card's order (a null id clears
        // the detail), then focus moves to the number box. Tab 1 does the same with the selected
        // row. The kitchen tab only rebuilds its cards.
        if (Aba == 0) { await CarregarComandasAsync(); await CarregarAtualAsync(ComandaSelecionada?.Id); Focar?.Invoke("numero"); }
        else if (Aba == 1) { await CarregarPedidosAsync(); await CarregarAtualAsync(PedidoSelecionado?.Id); }
        else { await CarregarCozinhaAsync(); }
    }

    // Atualiza sozinho: cozinha a cada 5 s; comandas/pedidos a cada 15 s. Recarrega o
    // pedido aberto so quando ele realmente mudou (outra maquina / app do celular).
    private async Task TickAsync()
    {
        // Skips while the page is hidden, while the base class reports Carregando, or when the
        // module is off. _ticks does not advance in these cases.
        if (!Visivel || Carregando || ModuloDesligado) return;
        _ticks++;
        // On the kitchen tab every tick runs. On the other tabs, ticks 1 and 2 return early and
        // tick 3 runs, then 6, 9 and so on.
        if (Aba != 2 && _ticks % 3 != 0) return;             // 5 s x 3 = 15 s
        // Set before any load so that Rodar calls the loaders directly instead of going through
        // ExecutarAsync.
        _silencioso = true;                                   // atualização automática
        try
        {
            if (Aba == 2) await CarregarCozinhaAsync();
            else if (Aba == 0) await CarregarComandasAsync();
            else await CarregarPedidosAsync();
            // After the list refresh, the open order is fetched again. It is reapplied only if
            // something differs, so ItensAtual and the item selection are not rebuilt on every
            // tick.
            if (Aba != 2 && Atual != null)
            {
                // Keeps a snapshot, so the comparison uses the order as it was before the await
                // even if Atual changes in the meantime.
                var atual = Atual;
                var novo = await Task.Run(() => _s.Obter(atual.Id));
                // Reapplies when the order's AtualizadoEm or Status changes, or when any item's
                // id, status, quantity or timestamp changes.
                if (novo != null && (novo.AtualizadoEm != atual.AtualizadoEm || novo.Status != atual.Status
                                     || !MesmosItens(novo, atual))) AplicarAtual(novo);
            }
        }
        catch { /* atualização automática é silenciosa */ }
        finally { _silencioso = false; }
    }

    /// <summary>
    /// Order-sensitive comparison of the items. A different item count, or the same items in
    /// another order, counts as a change.
    /// </summary>
    private static bool MesmosItens(Pedido a, Pedido b) => a.Itens
        .Select(i => (i.Id, i.Status, i.Quantidade, i.AtualizadoEm))
        .SequenceEqual(b.Itens.Select(i => (i.Id, i.Status, i.Quantidade, i.AtualizadoEm)));

    // Recarrega pelo ExecutarAsync nas ações do operador; na atualização
    // automática roda em silêncio.
    private async Task Rodar(Func<Task> acao)
    {
        // During a silent refresh, exceptions go straight back to TickAsync's catch.
        if (_silencioso) { await acao(); return; }
        await ExecutarAsync(acao);
    }

    /// <summary>
    /// The manual refresh button reloads whichever tab is active.
    /// </summary>
    [RelayCommand] private Task Atualizar() => ExecutarAsync(TrocarAbaAsync);
    /// <summary>
    /// The tab arrives from XAML as a string. Anything that is not an integer from 0 to 2 is
    /// ignored.
    /// </summary>
    [RelayCommand] private void IrAba(string aba) { if (int.TryParse(aba, out var a) && a is >= 0 and <= 2) Aba = a; }

    // =================================================== comandas / mesas
    public ObservableCollection<CartaoComanda> Comandas { get; } = new();
    /// <summary>
    /// The full unfiltered list of open orders. Comandas is the filtered view of it, rebuilt by
    /// FiltrarComandas.
    /// </summary>
    private List<CartaoComanda> _todasComandas = new();
    [ObservableProperty] private string _numeroAbrir = "";
    [ObservableProperty] private bool _abrirMesa;
    [ObservableProperty] private string _filtroComandas = "";
    [ObservableProperty] private CartaoComanda? _comandaSelecionada;
    [ObservableProperty] private string _resumoComandas = "";
    /// <summary>
    /// Set while this code changes ComandaSelecionada or PedidoSelecionado itself, so the change
    /// handlers do not load the detail a second time.
    /// </summary>
    private bool _recarregando;

    private async Task CarregarComandasAsync()
    {
        await Rodar(async () =>
        {
            // Fetches every open order of any type. The comandas and mesas counts below pick out
            // their own types from this list.
            var abertos = await Task.Run(() => _s.ListarAbertos());
            _todasComandas = abertos.Select(p => new CartaoComanda { Pedido = p }).ToList();
            // Refiltering with the current text also restores the selected card by id.
            FiltrarComandas();
            // The total covers every open order returned. For example, 2 comandas and 1 mesa
            // totalling 1234.56 under a Brazilian culture produce "2 comanda(s) · 1 mesa(s) · R$
            // 1.234,56 em aberto", with non-breaking characters as the glue.
            var total = abertos.Sum(p => p.Total);
            // Previne a quebra de linha do C2 ('R$ 1.234,56' parte em duas linhas e distorce os cards).
            ResumoComandas = abertos.Count == 0
                ? "Nenhuma comanda ou mesa aberta"
                : $"{abertos.Count(p => p.Tipo == TipoPedido.Comanda)}\u00A0comanda(s) · {abertos.Count(p => p.Tipo == TipoPedido.Mesa)}\u00A0mesa(s) · {total.ToString("C2").Replace(' ', '\u00A0').Replace("R$", "R\u2060$")}\u00A0em\u00A0aberto";
        });
    }

    private void FiltrarComandas()
    {
        // The id to restore is the selected card's. If there is none, the open order's id is used,
        // but only on the comandas tab.
        var idSel = ComandaSelecionada?.Id ?? (Aba == 0 ? Atual?.Id : null);
        // An empty filter after trimming shows every card.
        var f = FiltroComandas.Trim();
        _recarregando = true;
        try
        {
            Comandas.Clear();
            // Matches the number or the client name, case-insensitively. A card with a null client
            // matches only by number.
            foreach (var c in _todasComandas.Where(c => f.Length == 0 || c.Numero.Contains(f, StringComparison.OrdinalIgnoreCase) || (c.Cliente?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false))) Comandas.Add(c);
            // If the previous card is filtered out, the selection becomes null. The guard keeps
            // Atual loaded anyway.
            ComandaSelecionada = Comandas.FirstOrDefault(c => c.Id == idSel);
        }
        finally { _recarregando = false; }
    }

    // Selecionar um cartão na lista.
    [RelayCommand] private void SelecionarComanda(CartaoComanda? c) { if (c != null) ComandaSelecionada = c; }

    [RelayCommand]
    private Task AbrirComanda() => ExecutarAsync(async () =>
    {
        // Typed number or card reader input. Only surrounding spaces are removed.
        var numero = NumeroAbrir.Trim();
        // The message depends on AbrirMesa, because the comanda mode also accepts a card read.
        if (numero.Length == 0) throw new RegraNegocioException(AbrirMesa ? "Digite o número da mesa." : "Digite o número da comanda ou passe o cartão no leitor.");
        var tipo = AbrirMesa ? TipoPedido.Mesa : TipoPedido.Comanda;
        var uid = Sessao.UsuarioId;
        // Either opens a new order or returns the existing one with this type and number. The
        // message at the end tells these apart by whether it already has items.
        var p = await Task.Run(() => _s.AbrirOuContinuar(tipo, numero, uid));
        NumeroAbrir = "";
        // Reloads the list so that a newly opened order has a card to select.
        await CarregarComandasAsync();
        _recarregando = true;
        // Selects the card under the guard, and the next line loads the detail explicitly instead
        // of relying on the selection handler.
        try { ComandaSelecionada = Comandas.FirstOrDefault(c => c.Id == p.Id); }
        finally { _recarregando = false; }
        await CarregarAtualAsync(p.Id);
        Mensagem = p.Itens.Count == 0 ? $"{PedidoTexto.Rotulo(p)} aberta." : $"Continuando {PedidoTexto.Rotulo(p)}.";
        // Moves focus to the item box so the operator can start adding items right away.
        Focar?.Invoke("item");
    });

    /// <summary>
    /// Filtering runs only on the list already loaded in memory. It makes no service call.
    /// </summary>
    partial void OnFiltroComandasChanged(string value) => FiltrarComandas();

    partial void OnComandaSelecionadaChanged(CartaoComanda? value)
    {
        // Ignores selection changes made by this code and any that arrive while another tab is
        // active. A null selection clears the detail.
        if (_recarregando || Aba != 0) return;
        // Fire-and-forget. The task is discarded, and Rodar decides whether ExecutarAsync wraps
        // it.
        _ = Rodar(() => CarregarAtualAsync(value?.Id));
    }

    // =================================================== pedidos (aba balcão/delivery)
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SituacaoAndamento), nameof(SituacaoProntos), nameof(SituacaoRota), nameof(SituacaoHoje))]
    private string _situacao = "andamento";        // andamento · prontos · rota · hoje
    /// <summary>
    /// Same radio pattern as the tabs, keyed by the situation strings that
    /// FiltroPedidos.PorSituacao receives.
    /// </summary>
    public bool SituacaoAndamento { get => Situacao == "andamento"; set { if (value) Situacao = "andamento"; } }
    public bool SituacaoProntos { get => Situacao == "prontos"; set { if (value) Situacao = "prontos"; } }
    public bool SituacaoRota { get => Situacao == "rota"; set { if (value) Situacao = "rota"; } }
    public bool SituacaoHoje { get => Situacao == "hoje"; set { if (value) Situacao = "hoje"; } }

    public ObservableCollection<PedidoLinha> Pedidos { get; } = new();
    public string[] TiposFiltro { get; } = { "Todos os tipos", "Balcão", "Retirada", "Delivery", "Totem" };
    [ObservableProperty] private string _tipoFiltro = "Todos os tipos";
    [ObservableProperty] private string _buscaPedidos = "";
    [ObservableProperty] private string _resumoPedidos = "";
    [ObservableProperty] private PedidoLinha? _pedidoSelecionado;

    private async Task CarregarPedidosAsync()
    {
        await Rodar(async () =>
        {
            // The situation key builds the base filter. Search text and type are then added on
            // top.
            var f = FiltroPedidos.PorSituacao(Situacao);
            f.Busca = BuscaPedidos;
            f.Tipos = TipoFiltro switch
            {
                "Balcão" => new[] { TipoPedido.Balcao },
                "Retirada" => new[] { TipoPedido.Retirada },
                "Delivery" => new[] { TipoPedido.Delivery },
                "Totem" => new[] { TipoPedido.Totem },
                _ => null
            };
            var lista = await Task.Run(() => _s.Listar(f));
            // Same restoration rule as the comandas: the selected row's id, or the open order's id
            // on the pedidos tab.
            var idSel = PedidoSelecionado?.Id ?? (Aba == 1 ? Atual?.Id : null);
            _recarregando = true;
            // Rebuilds the rows and reselects by id under the guard. If the order dropped out of
            // the filter, the selection becomes null.
            try { Pedidos.Clear(); foreach (var p in lista) Pedidos.Add(new PedidoLinha { Pedido = p }); PedidoSelecionado = Pedidos.FirstOrDefault(l => l.Id == idSel); }
            finally { _recarregando = false; }
            // An open order's stage is its own status. For other orders, EtapaPago supplies the
            // stage, and orders without one are left out of the counts.
            var etapas = lista.Select(p => p.EmAberto ? (StatusPedido?)p.Status : PedidoServico.EtapaPago(p)).Where(e => e != null).ToList();
            // Aberto and EmPreparo are counted together as "em preparo". The money total skips
            // cancelled orders: for example, 10, 15 and a cancelled 20 show R$ 25,00.
            ResumoPedidos = lista.Count == 0 ? ""
                : $"{lista.Count} pedido(s) · {etapas.Count(e => e is StatusPedido.EmPreparo or StatusPedido.Aberto)} em preparo · {etapas.Count(e => e == StatusPedido.Pronto)} pronto(s) · {etapas.Count(e => e == StatusPedido.SaiuParaEntrega)} em rota · {lista.Where(p => p.Status != StatusPedido.Cancelado).Sum(p => p.Total):C2}";
        });
    }

    /// <summary>
    /// Any change to the type, the situation or the search text reloads from the service. The
    /// search reloads on each change of the text.
    /// </summary>
    partial void OnTipoFiltroChanged(string value) => CarregarPedidosAsync();
    partial void OnSituacaoChanged(string value) => CarregarPedidosAsync();
    partial void OnBuscaPedidosChanged(string value) => CarregarPedidosAsync();

    partial void OnPedidoSelecionadoChanged(PedidoLinha? value)
    {
        // Same guards as the comanda selection handler, applied to the pedidos tab.
        if (_recarregando || Aba != 1) return;
        _ = Rodar(() => CarregarAtualAsync(value?.Id));
    }

    [RelayCommand]
    private async Task NovoPedido(string tipo)
    {
        // An unknown or empty type string falls back to Balcao.
        var t = Enum.TryParse<TipoPedido>(tipo, out var tp) ? tp : TipoPedido.Balcao;
        DadosPedido? dados = null;
        // Types other than Balcao need customer data first. Cancelling that window stops the
        // command before anything is created.
        if (t != TipoPedido.Balcao)
        {
            dados = PedidosDadosWindow.Pedir(t, null);
            if (dados == null) return;                  // cancelou
        }
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            // A counter order gets an empty DadosPedido instead of null.
            var p = await Task.Run(() => _s.Abrir(t, null, uid, dados: dados ?? new DadosPedido()));
            // Switches to the in-progress situation so the new order appears in the list that is
            // reloaded next.
            if (Situacao != "andamento") Situacao = "andamento";
            await CarregarPedidosAsync();
            _recarregando = true;
            try { PedidoSelecionado = Pedidos.FirstOrDefault(l => l.Id == p.Id); }
            finally { _recarregando = false; }
            await CarregarAtualAsync(p.Id);
            Mensagem = $"{PedidoTexto.Rotulo(p)} criado. Lance os itens.";
            // Focus goes to the item box, as it does after opening a comanda.
            Focar?.Invoke("item");
        });
    }

    [RelayCommand]
    private Task RelatorioDia() => ExecutarAsync(async () =>
    {
        // Fetches every type for today, capped at 2000 orders, sorted by creation time for the
        // report rows.
        var lista = await Task.Run(() => _s.Listar(new FiltroPedidos
        {
            Tipos = Enum.GetValues<TipoPedido>(), De = DateTime.Today, Ate = DateTime.Today, Limite = 2000
        }).OrderBy(p => p.CriadoEm).ToList());
        // With no orders today, a rule message is shown and no file is produced.
        if (lista.Count == 0) throw new RegraNegocioException("Nenhum pedido hoje.");
        // Reads the company name from configuration. A missing value becomes an empty string.
        var empresa = await Task.Run(() => new ConfiguracaoServico().Obter("empresa.nome") ?? "");
        var rel = new Relatorio
        {
            Titulo = "Pedidos do dia", Periodo = DateTime.Today.ToString("dd/MM/yyyy"),
            Empresa = empresa, GeradoPor = Sessao.Atual.Nome
        };
        // Eight columns. Each row array below must list its values in this same order.
        rel.Colunas.AddRange(new[]
        {
            new Coluna("Nº", Formato.Inteiro, 0.6), new Coluna("Tipo", Peso: 0.9), new Coluna("Identificação", Peso: 1.4),
            new Coluna("Cliente", Peso: 1.6), new Coluna("Status", Peso: 1.1), new Coluna("Entregador", Peso: 1.1),
            new Coluna("Aberto em", Formato.DataHora, 1.2), new Coluna("Total", Formato.Moeda, 1)
        });
        // A cancelled order is still listed, but its total column shows zero.
        foreach (var p in lista) rel.Linhas.Add(new object[]
        {
            p.Id, PedidoTexto.Tipo(p.Tipo), PedidoTexto.Rotulo(p), p.ClienteNome, PedidoTexto.Status(p.Status),
            p.Entregador, p.CriadoEm, p.Status == StatusPedido.Cancelado ? 0m : p.Total
        });
        // The paid, open, fee and total figures come from the non-cancelled orders. The order and
        // cancellation counts use the full list.
        var validos = lista.Where(p => p.Status != StatusPedido.Cancelado).ToList();
        rel.Resumo.Add(("Pedidos", lista.Count.ToString()));
        rel.Resumo.Add(("Pagos", validos.Count(p => p.Status == StatusPedido.Finalizado).ToString()));
        rel.Resumo.Add(("Em aberto", validos.Count(p => p.EmAberto).ToString()));
        rel.Resumo.Add(("Cancelados", lista.Count(p => p.Status == StatusPedido.Cancelado).ToString()));
        rel.Resumo.Add(("Taxas de entrega", validos.Sum(p => p.TaxaEntrega).ToString("C2")));
        rel.Resumo.Add(("Total (sem cancelados)", validos.Sum(p => p.Total).ToString("C2")));
        var pasta = RelatoriosViewModel.PastaRelatorios;
        // The file name includes the date and time down to the minute, for example
        // pedidos-2000-01-31-1405.pdf.
        var arq = Path.Combine(pasta, $"pedidos-{DateTime.Now:yyyy-MM-dd-HHmm}.pdf");
        await Task.Run(() =>
        {
            // Creates the reports folder if needed, then writes the PDF, both off the UI thread.
            Directory.CreateDirectory(pasta);
            ExportadorPdf.Salvar(rel, arq);
        });
        // UseShellExecute opens the PDF in the system's default viewer.
        Process.Start(new ProcessStartInfo(arq) { UseShellExecute = true });
    });

    // =================================================== detalhe (painel direito)
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemAtual), nameof(MostrarDetalhe),
        nameof(AtualRotulo), nameof(AtualInfo), nameof(AtualTotal), nameof(AtualSubtotal), nameof(AtualTaxa),
        nameof(AtualEhComanda), nameof(AtualEhDelivery), nameof(AtualEditavel), nameof(AtualStatusTexto),
        nameof(AtualSeloFundo), nameof(AtualSeloCor), nameof(ProximoTexto), "TemProximo", nameof(AtualEntrega),
        nameof(AtualPagamento), nameof(AtualObservacao), nameof(TemDadosEntrega), nameof(AtualTemDados), "AtualPagoEmAndamento")]
    private Pedido? _atual;                     // pedido aberto para lançar os itens

    /// <summary>
    /// Rebuilt by AplicarAtual each time an order is applied. Cleared by LimparAtual.
    /// </summary>
    public ObservableCollection<ItemLinha> ItensAtual { get; } = new();
    /// <summary>
    /// Only TransferirItens reads this list. It ignores cancelled entries.
    /// </summary>
    public List<ItemLinha> ItensMarcados { get; } = new();   // marcados (Ctrl+clique) para a transferência parcial
    public bool TemAtual => Atual != null;
    /// <summary>
    /// The detail panel is hidden on the kitchen tab even when an order is loaded.
    /// </summary>
    public bool MostrarDetalhe => Atual != null && Aba != 2;
    public bool SemItens => ItensAtual.Count == 0;
    public string AtualRotulo => Atual == null ? "" : PedidoTexto.Rotulo(Atual);
    /// <summary>
    /// Times are converted with PedidosTons.Local. The forecast part is appended only when
    /// PrevisaoEm has a value.
    /// </summary>
    public string AtualInfo => Atual == null ? "" : $"Aberto às {PedidosTons.Local(Atual.CriadoEm):HH:mm} (há {PedidosTons.Decorrido(Atual.CriadoEm)}) · origem {Atual.Origem}"
        + (Atual.PrevisaoEm is { } prev ? $" · previsão {PedidosTons.Local(prev):HH:mm}" : "");
    public decimal AtualTotal => Atual?.Total ?? 0;
    public decimal AtualSubtotal => Atual?.TotalItens ?? 0;
    public decimal AtualTaxa => Atual?.TaxaEntrega ?? 0;
    // True só em comanda ou mesa → mostra o botão Juntar e o de Transferir parcial.
    public bool AtualEhComanda => Atual?.Tipo is TipoPedido.Comanda or TipoPedido.Mesa;
    // True só em delivery → o botão Entregador fica restrito ao delivery
    // (em retirada/balcão o cliente busca pessoalmente, então não faz sentido).
    public bool AtualEhDelivery => Atual?.Tipo == TipoPedido.Delivery;
    /// <summary>
    /// The order can be edited only while the service reports it as EmAberto. No order means not
    /// editable.
    /// </summary>
    public bool AtualEditavel => Atual?.EmAberto ?? false;
    /// <summary>
    /// The customer, phone, address and notes block is shown only for counter, pickup, delivery and
    /// kiosk orders.
    /// </summary>
    public bool AtualTemDados => Atual != null && !AtualEhComanda;   // cliente/telefone/endereço/observação
    public string AtualStatusTexto => Atual == null ? "" : PedidoTexto.Situacao(Atual);
    /// <summary>
    /// An order that is already paid but still in preparation takes its color from its EtapaPago
    /// stage. Otherwise the color comes from its status.
    /// </summary>
    public System.Windows.Media.Brush? AtualSeloFundo =>
        Atual == null ? null : PedidosTons.Fundo(PedidosTons.Tom(PedidoServico.EtapaPago(Atual) ?? Atual.Status));
    public System.Windows.Media.Brush? AtualSeloCor =>
        Atual == null ? null : PedidosTons.Cor(PedidosTons.Tom(PedidoServico.EtapaPago(Atual) ?? Atual.Status));
    // o próximo estado do fluxo
    public string ProximoTexto => Atual != null && PedidoServico.ProximoStatus(Atual) is { } prox
        ? PedidoTexto.Status(prox) + " →" : "";
    /// <summary>
    /// Drives the advance button. It is false once the flow has no next status.
    /// </summary>
    public bool TemProximo => Atual != null && PedidoServico.ProximoStatus(Atual) != null;
    // já pago no caixa, com itens ainda no preparo: só avança pelas etapas dos itens
    public bool AtualPagoEmAndamento => Atual != null && PedidoServico.EtapaPago(Atual) != null;
    /// <summary>
    /// True when at least one delivery line below has text.
    /// </summary>
    public bool TemDadosEntrega => !string.IsNullOrWhiteSpace(AtualEntrega);
    /// <summary>
    /// Builds up to four lines and drops empty parts. For example, with only a phone and a
    /// neighbourhood set, the text is "phone" and "bairro" on two lines.
    /// </summary>
    public string AtualEntrega => Atual == null ? "" : string.Join("\n", new[]
    {
        string.Join(" · ", new[] { Atual.ClienteNome, Atual.Telefone }.Where(x => !string.IsNullOrWhiteSpace(x))),
        string.Join(" — ", new[] { Atual.Endereco, Atual.Bairro }.Where(x => !string.IsNullOrWhiteSpace(x))),
        string.IsNullOrWhiteSpace(Atual.Referencia) ? null : "Ref.: " + Atual.Referencia,
        string.IsNullOrWhiteSpace(Atual.Entregador) ? null : "Entregador: " + Atual.Entregador
    }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string AtualPagamento
    {
        get
        {
            if (Atual == null) return "";
            var forma = Atual.FormaPagamentoPrevista is { } fp ? "Pagamento previsto: " + FormaPagamentoTexto.Nome(fp) : "";
            // For example, a total of 45 with change for 50 gives "troco para R$ 50,00 (levar R$
            // 5,00)". Change for 40 gives the warning, unless the order has no items yet.
            var troco = Atual.TrocoPara is { } t
                ? (t < Atual.Total && Atual.TotalItens > 0
                    ? $" · ⚠ troco para {t:C2} é menor que o total — confirmar com o cliente"
                    : $" · troco para {t:C2} (levar {Math.Max(0m, t - Atual.Total):C2})")
                : "";
            return forma + troco;
        }
    }
    public string? AtualObservacao => Atual?.Observacao;

    /// <summary>
    /// A null id, or an order the service no longer returns, clears the detail panel.
    /// </summary>
    private async Task CarregarAtualAsync(int? id)
    {
        if (id == null) { LimparAtual(); return; }
        var p = await Task.Run(() => _s.Obter(id.Value));
        if (p == null) { LimparAtual(); return; }
        AplicarAtual(p);
    }

    private void AplicarAtual(Pedido p)
    {
        // Remembers the selected item's id so the same item can be reselected after the rows are
        // rebuilt.
        var sel = ItemSelecionado?.Id;
        Atual = p;
        ItensAtual.Clear();
        foreach (var i in p.Itens) ItensAtual.Add(new ItemLinha { Item = i });
        // If the item no longer exists, the selection becomes null, which also disables
        // CancelarItemCommand.
        ItemSelecionado = ItensAtual.FirstOrDefault(x => x.Id == sel);
        // Any warning from a previous item add is cleared whenever a new snapshot is applied.
        Aviso = "";
    }

    private void LimparAtual() { Atual = null; ItensAtual.Clear(); ItemSelecionado = null; Aviso = ""; }

    /// <summary>
    /// Returns the open order, or throws a rule message that names what to select on the current
    /// tab.
    /// </summary>
    private Pedido ExigirAtual() => Atual ?? throw new RegraNegocioException(
        Aba == 0 ? "Abra ou selecione uma comanda/mesa." : "Selecione um pedido.");

    private async Task RecarregarAsync(int? manterId = null)
    {
        // manterId lets a caller move the detail to another order, as Juntar does with the target.
        var id = manterId ?? Atual?.Id;
        if (Aba == 0) await CarregarComandasAsync();
        else if (Aba == 1) await CarregarPedidosAsync();
        // FiltrarComandas restores the previously selected card, which is no longer the right one
        // when manterId points elsewhere. So the card is reselected by id here.
        if (Aba == 0)
        {
            _recarregando = true;
            try { ComandaSelecionada = Comandas.FirstOrDefault(c => c.Id == id); }
            finally { _recarregando = false; }
        }
        // Loads the detail last, after the list has been refreshed.
        await CarregarAtualAsync(id);
    }

    // =================================================== lançar itens
    [ObservableProperty] private string _buscaItem = "";
    [ObservableProperty] private string _qtdItem = "";
    [ObservableProperty] private string _obsItem = "";
    [ObservableProperty] private string _mensagem = "";
    [ObservableProperty] private string _aviso = "";
    /// <summary>
    /// Changing the selected item refreshes whether CancelarItemCommand can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelarItemCommand))] private ItemLinha? _itemSelecionado;
    /// <summary>
    /// Blocks a second print while one is still being sent.
    /// </summary>
    private bool _imprimindo;

    [RelayCommand]
    private async Task AdicionarItem()
    {
        await ExecutarAsync(async () =>
    {
        // Throws a rule message when no order is open.
        var p = ExigirAtual();
        var busca = BuscaItem.Trim();
        if (busca.Length == 0) throw new RegraNegocioException("Digite o código, código de barras ou nome do produto.");
        decimal? qtdInformada = null;
        if (!string.IsNullOrWhiteSpace(QtdItem))
        {
            // A typed quantity must parse and be greater than zero.
            if (!Numero.TentarLer(QtdItem, out var q) || q <= 0) throw new RegraNegocioException("Quantidade inválida.");
            qtdInformada = q;
        }
        // "3*camiseta" = 3 unidades de camiseta.
        var asterisco = busca.IndexOf('*');
        // A prefix counts only when "*" is not the first character and the text before it parses.
        // "2*coca" becomes quantity 2 and search "coca". "x*coca" is searched as typed. The prefix
        // overrides the typed quantity.
        if (asterisco > 0 && Numero.TentarLer(busca[..asterisco], out var qtdPrefixo))
        {
            if (qtdPrefixo <= 0) throw new RegraNegocioException("A quantidade deve ser maior que zero.");
            qtdInformada = qtdPrefixo;
            busca = busca[(asterisco + 1)..].Trim();
            if (busca.Length == 0) throw new RegraNegocioException("Digite o produto depois do \"*\".");
        }
        // Quantities keep three decimals. For example, 1.23456 becomes 1.235.
        if (qtdInformada is { } qv) qtdInformada = Math.Round(qv, 3);
        // Código exato vale; etiqueta de peso vira item pesado; texto busca nome/código e escolhe na lista.
        Produto prod;
        ItemPedidoNovo novo;
        // Copies the search text into a local for the background lambda.
        var busca2 = busca;
        // Lookups run in order: an exact code, then a scale label, then a name or code search
        // limited to 50 products.
        var (lista, etiqueta) = await Task.Run(() =>
        {
            var exato = _s.ProdutoExato(busca2);
            if (exato != null) return (new List<Produto> { exato }, null as EtiquetaPedido);
            var et = _s.LerEtiqueta(busca2);
            return et != null
                ? (new List<Produto>(), et)
                : (new ProdutoServico().Listar(busca2, null, false, false, 50), null);
        });
        var obs = string.IsNullOrWhiteSpace(ObsItem) ? null : ObsItem.Trim();
        // A scale label carries its own product and quantity, so no picker or scale read happens.
        if (etiqueta != null)
        {
            prod = etiqueta.Produto;
            // A label carries its own quantity. Any typed quantity is ignored here, and the raw
            // text is kept as Etiqueta.
            novo = new ItemPedidoNovo(prod.Id, etiqueta.Quantidade, obs, Etiqueta: busca);
        }
        else
        {
            // No match throws a rule message. One match is used directly. Several open the picker
            // window.
            prod = lista.Count switch
            {
                0 => throw new RegraNegocioException($"Nenhum produto encontrado para \"{busca}\"."),
                1 => lista[0],
                _ => SelecionarProdutoWindow.Escolher(lista)!
            };
            // The picker returns null when the operator closes it, and the command then ends
            // without adding anything.
            if (prod == null) return;                 // cancelou a escolha
            var qtd = qtdInformada ?? 1;
            // A product sold by weight with no typed quantity reads the scale or asks for the
            // weight.
            if (prod.Pesavel && qtdInformada == null)
            {
                var peso = await LerPesoAsync(prod);
                if (peso == null) return;             // operador cancelou a informação do peso
                qtd = peso.Value;
            }
            novo = new ItemPedidoNovo(prod.Id, qtd, obs);
        }
        var pedidoId = p.Id;
        var uid = Sessao.UsuarioId;
        // Sends a single-item list. The result carries the added items and any warnings.
        var r = await Task.Run(() => _s.AdicionarItens(pedidoId, [novo], uid));
        BuscaItem = "";
        QtdItem = "";
        ObsItem = "";
        // Clears the input boxes, then reloads the list and the detail for the same order.
        await RecarregarAsync(pedidoId);
        var add = r.Itens.FirstOrDefault();
        // When the service returns the added item, the message shows its quantity, its unit for
        // weighed items, and its total.
        Mensagem = add == null
            ? $"✓ {prod.Nome} lançado."
            : $"✓ {Numero.Qtd(add.Quantidade)}{(prod.Pesavel || add.Unidade is "KG" or "G" ? " " + add.Unidade : "")} × {prod.Nome} lançado(s) — {add.Total:C2}.";
        // Each service warning goes on its own line in the warning banner. Without warnings, the
        // banner is empty.
        Aviso = string.Join(Environment.NewLine, r.Avisos);
    });
        // Runs after ExecutarAsync whether or not the add succeeded.
        Focar?.Invoke("item");
    }

    private static async Task<decimal?> LerPesoAsync(Produto p)
    {
        // The scale check runs off the UI thread.
        var temBalanca = await Task.Run(() => Hub.Possui(TipoDisp.Balanca));
        if (temBalanca)
        {
            var lido = await Hub.LerPesoAsync();
            // Only a positive reading is used. A null or zero reading falls through to the manual
            // prompt.
            if (lido is > 0) return Math.Round(lido.Value, 3);
        }
        // The prompt text says whether the scale failed or there is no scale. The label shows KG
        // for products sold in KG or G, and the product's own unit otherwise.
        var pedido = PromptWindow.Pedir("Peso — " + p.Nome,
            temBalanca
                ? "A balança não respondeu ou o peso está zerado/instável. Digite o peso."
                : "Produto vendido por peso e nenhuma balança configurada neste computador (Dispositivos). Digite o peso ou leia a etiqueta da balança.",
            "PESO (" + (p.Unidade is "KG" or "G" ? "KG" : p.Unidade) + ")");
        // A null result from the prompt means the operator cancelled, so no quantity is returned.
        if (pedido?.Item1 is not { } q) return null;
        if (q <= 0) throw new RegraNegocioException("O peso deve ser maior que zero.");
        return Math.Round(q, 3);
    }

    private bool PodeCancelarItem() => ItemSelecionado is { Cancelado: false };

    [RelayCommand(CanExecute = nameof(PodeCancelarItem))]
    private async Task CancelarItem()
    {
        var item = ItemSelecionado;
        // Checked again because the selection or Atual can change before the command runs.
        if (item is not { Cancelado: false } || Atual is not { } p) return;
        // The cancellation reason is required. Cancelling the prompt ends the command.
        var pedido = PromptWindow.Pedir("Cancelar item",
            $"{Numero.Qtd(item.Quantidade)} × {item.Descricao} ({item.Total:C2}) — {PedidoTexto.Rotulo(p)}", null, "MOTIVO DO CANCELAMENTO *");
        if (pedido?.Texto is not { } motivo) return;
        // A supervisor grant under the "pedido.cancelar_enviado" key is required. A null result
        // aborts, and the returned value is passed to the service.
        var sup = Autorizacao.SolicitarPermissao(new PermissaoChave("pedido.cancelar_enviado"), "Cancelar item de pedido",
            $"{PedidoTexto.Rotulo(p)}: {Numero.Qtd(item.Quantidade)} x {item.Descricao} ({item.Total:N2}) · motivo: {motivo}");
        if (sup == null) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            await Task.Run(() => _s.CancelarItem(item.Id, motivo, uid, sup));
            await RecarregarAsync(p.Id);
            Mensagem = $"Item cancelado: {item.Descricao}.";
        });
    }

    [RelayCommand]
    private Task AvancarItem() => ExecutarAsync(async () =>
    {
        // Throws a rule message when no item is selected.
        var item = ItemSelecionado ?? throw new RegraNegocioException("Selecione um item.");
        var id = item.Id;
        var uid = Sessao.UsuarioId;
        var novo = await Task.Run(() => _s.AvancarItem(id, uid));
        // With no id, the reload keeps the same open order.
        await RecarregarAsync();
        // The message uses the status returned by the service after the advance.
        Mensagem = $"{item.Descricao}: {PedidoTexto.StatusItem(novo.Status).ToLowerInvariant()}.";
    });

    // Passa os itens MARCADOS (ou, sem marcar nenhum, o selecionado) para outra comanda/mesa.
    [RelayCommand]
    private async Task TransferirItens()
    {
        if (Atual is not { } p) return;
        // Cancelled items are dropped from the marked list. With nothing marked, the selected item
        // is used if it is not cancelled.
        var marcados = ItensMarcados.Where(i => !i.Cancelado).ToList();
        if (marcados.Count == 0 && ItemSelecionado is { Cancelado: false } sel) marcados.Add(sel);
        if (marcados.Count == 0) { Dialogo.Info("Selecione na lista os itens que vão para outra comanda/mesa (Ctrl+clique marca vários)."); return; }
        // The picker receives the source id and allows typing a new number, which then opens a new
        // comanda or mesa.
        var destino = PedidosDestinoWindow.Escolher($"Transferir {marcados.Count} item(ns) de {PedidoTexto.Rotulo(p)}",
            "Escolha a comanda/mesa de destino ou digite um número novo (ela será aberta).", p.Id, permitirNova: true);
        if (destino == null) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            var ids = marcados.Select(m => m.Id).ToList();
            var destinoId = await Task.Run(() =>
            {
                // Uses the chosen existing order, or opens or continues one by type and number.
                // The transfer then runs in the same background call.
                var did = destino.Value.PedidoId
                    ?? _s.AbrirOuContinuar(destino.Value.Tipo, destino.Value.Numero, uid).Id;
                _s.TransferirItens(p.Id, ids, did, uid);
                return did;
            });
            // The detail stays on the source order after the transfer.
            await RecarregarAsync(p.Id);
            Mensagem = $"{ids.Count} item(ns) transferido(s).";
        });
    }

    [RelayCommand]
    private async Task Juntar()
    {
        // Joining is offered only for comandas and mesas.
        if (Atual is not { } p || !AtualEhComanda) return;
        var destino = PedidosDestinoWindow.Escolher($"Juntar {PedidoTexto.Rotulo(p)}",
            "Todos os itens desta comanda/mesa passam para a escolhida abaixo, e esta será encerrada.", p.Id, permitirNova: false);
        // permitirNova: false, so only an existing order can be the target; without a PedidoId
        // nothing happens.
        if (destino?.PedidoId is not { } did) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            await Task.Run(() => _s.Juntar(p.Id, did, uid));
            // The detail moves to the target order, which now holds the items.
            await RecarregarAsync(did);
            Mensagem = $"{PedidoTexto.Rotulo(p)} unida.";
        });
    }

    [RelayCommand]
    private async Task Renumerar()
    {
        // Only comandas and mesas can be renumbered. The prompt title depends on which one it is.
        if (Atual is not { } p || !AtualEhComanda) return;
        var pedido = PromptWindow.Pedir(p.Tipo == TipoPedido.Mesa ? "Trocar de mesa" : "Trocar número da comanda",
            $"{PedidoTexto.Rotulo(p)} passa a ter o número informado (os itens continuam).", null, "NOVO NÚMERO *");
        if (pedido?.Texto is not { } novo) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            // The new number goes to the service as typed. Any check on it is up to the service.
            await Task.Run(() => _s.AlterarIdentificador(p.Id, novo, uid));
            await RecarregarAsync(p.Id);
        });
    }

    [RelayCommand]
    private async Task EditarDados()
    {
        if (Atual is not { } p) return;
        // The data window is pre-filled from the current order. Null means the operator cancelled.
        var dados = PedidosDadosWindow.Pedir(p.Tipo, p);
        if (dados == null) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            await Task.Run(() => _s.AtualizarDados(p.Id, dados, uid));
            await RecarregarAsync(p.Id);
            Mensagem = "Dados do pedido atualizados.";
        });
    }

    [RelayCommand]
    private async Task AvancarStatus()
    {
        // Nothing happens when no order is open or the flow has no next status.
        if (Atual is not { } p || PedidoServico.ProximoStatus(p) is not { } prox) return;
        string? entregador = null;
        // Asks for a courier only when moving to SaiuParaEntrega and none is set yet.
        if (prox == StatusPedido.SaiuParaEntrega && string.IsNullOrWhiteSpace(p.Entregador))
        {
            var pedido = PromptWindow.Pedir("Saiu para entrega", $"{PedidoTexto.Rotulo(p)} — quem vai entregar?", null, "ENTREGADOR *");
            if (pedido?.Texto is not { } e) return;
            entregador = e;
        }
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            // The service returns the updated order, and the message and the print below use it.
            var novo = await Task.Run(() => _s.AlterarStatus(p.Id, prox, uid, entregador));
            await RecarregarAsync(p.Id);
            // The message adds "(já pago)" when the resulting status is Finalizado.
            Mensagem = $"{PedidoTexto.Rotulo(novo)}: {PedidoTexto.Status(prox).ToLowerInvariant()}" +
                       (novo.Status == StatusPedido.Finalizado ? " (já pago)." : ".");
            // After dispatch, the operator is asked whether to print the order slip for the
            // courier.
            if (prox == StatusPedido.SaiuParaEntrega
                && Dialogo.Confirmar("Imprimir o comprovante de entrega para o entregador?"))
                await Imprimir(novo, PedidosImpressao.Modelo.Pedido);
        });
    }

    [RelayCommand]
    private async Task VoltarStatus()
    {
        // Only open orders can step back.
        if (Atual is not { } p || !p.EmAberto) return;
        var fluxo = PedidoServico.Fluxo(p.Tipo).ToList();
        var i = fluxo.IndexOf(p.Status);
        // A result of 0 means the first step. A result of -1 means the status is not in the flow.
        // Both stop here.
        if (i <= 0) { Dialogo.Info("O pedido já está na primeira etapa."); return; }
        if (!Dialogo.Confirmar($"Voltar {PedidoTexto.Rotulo(p)} para \"{PedidoTexto.Status(fluxo[i - 1])}\"?")) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            // Moves the order to the step just before its current status in the flow.
            await Task.Run(() => _s.AlterarStatus(p.Id, fluxo[i - 1], uid));
            await RecarregarAsync(p.Id);
        });
    }

    [RelayCommand]
    private async Task DefinirEntregador()
    {
        // The courier can be set only on delivery orders.
        if (Atual is not { } p || !AtualEhDelivery) return;
        var pedido = PromptWindow.Pedir("Entregador",
            $"{PedidoTexto.Rotulo(p)} — nome do entregador (atual: {p.Entregador ?? "nenhum"}).", null, "ENTREGADOR *");
        if (pedido?.Texto is not { } nome) return;
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            await Task.Run(() => _s.DefinirEntregador(p.Id, nome, uid));
            await RecarregarAsync(p.Id);
        });
    }

    [RelayCommand]
    private async Task CancelarPedido()
    {
        if (Atual is not { } p) return;
        var pedido = PromptWindow.Pedir("Cancelar pedido", $"{PedidoTexto.Rotulo(p)} — {p.Total:C2}. Os itens não serão cobrados.", null, "MOTIVO *");
        if (pedido?.Texto is not { } motivo) return;
        int? sup = null;
        // A supervisor is needed only if some item is not cancelled. Otherwise sup stays null and
        // the service receives null.
        if (p.Itens.Any(i => i.Status != StatusItemPedido.Cancelado))
        {
            sup = Autorizacao.SolicitarPermissao(new PermissaoChave("pedido.cancelar_enviado"), "Cancelar pedido",
                $"{PedidoTexto.Rotulo(p)} · {p.Total:N2} · motivo: {motivo}");
            if (sup == null) return;
        }
        await ExecutarAsync(async () =>
        {
            var uid = Sessao.UsuarioId;
            await Task.Run(() => _s.Cancelar(p.Id, motivo, uid, sup));
            await RecarregarAsync(p.Id);
        });
    }

    // =================================================== cobrar / imprimir

    [RelayCommand]
    private async Task Cobrar()
    {
        // Charging is disabled on the kitchen tab.
        if (Atual is not { } p || Aba == 2) return;
        if (p.Status == StatusPedido.Finalizado) { Dialogo.Info("Este pedido já foi pago."); return; }
        if (!p.EmAberto) { Dialogo.Info("Este pedido foi cancelado."); return; }
        if (!p.Itens.Any(i => i.Status != StatusItemPedido.Cancelado)) { Dialogo.Info("O pedido não tem itens para cobrar."); return; }
        // Items still pending or in preparation need an extra confirmation before charging.
        if (p.Itens.Any(i => i.Status is StatusItemPedido.Pendente or StatusItemPedido.EmPreparo)
            && !Dialogo.Confirmar("Ainda há itens em preparo na cozinha. Cobrar mesmo assim?")) return;
        // The order id is handed to navigation, which opens the charging flow.
        await Navegacao.CobrarPedidoAsync(p.Id);
    }

    /// <summary>
    /// With no open order, both print commands return a completed task.
    /// </summary>
    [RelayCommand] private Task ImprimirConferencia() => Atual is { } p ? Imprimir(p, PedidosImpressao.Modelo.Conferencia) : Task.CompletedTask;
    [RelayCommand] private Task ImprimirPedido() => Atual is { } p ? Imprimir(p, PedidosImpressao.Modelo.Pedido) : Task.CompletedTask;

    /// <summary>Ctrl+P — imprime a conferência (comanda/mesa) ou o pedido (demais).</summary>
    [RelayCommand]
    private Task ImprimirAtalho()
    {
        // Comandas and mesas print the check slip. Other orders print the order slip.
        if (Atual is not { } p || Aba == 2) return Task.CompletedTask;
        return Imprimir(p, AtualEhComanda ? PedidosImpressao.Modelo.Conferencia : PedidosImpressao.Modelo.Pedido);
    }

    private async Task Imprimir(Pedido p, PedidosImpressao.Modelo modelo)
    {
        // Returns immediately while another print is in progress. The finally block always
        // releases the flag.
        if (_imprimindo) return;
        _imprimindo = true;
        try
        {
            Mensagem = "Enviando para a impressora…";
            // A null result means success. Otherwise the returned text is shown in a dialog.
            var erro = await PedidosImpressao.ImprimirAsync(p.Id, modelo);
            if (erro == null) Mensagem = modelo == PedidosImpressao.Modelo.Conferencia ? "Conferência enviada para a impressora." : "Pedido enviado para a impressora.";
            else
            {
                Mensagem = "";
                Dialogo.Info("Não foi possível imprimir.\n\n" + erro);
            }
        }
        finally { _imprimindo = false; }
    }

    // =================================================== cozinha / bar
    public string DicaTabletCozinha =>
        "Tablet na cozinha: abra " +
        (ServidorMobile.Ativo && ServidorMobile.Enderecos().FirstOrDefault() is { } endereco ? endereco + "/app/cozinha" : "/app/cozinha no endereço do app do celular") +
        " no navegador e entre com um usuário com acesso pelo celular.";

    /// <summary>
    /// One card per order, rebuilt on each kitchen load.
    /// </summary>
    public ObservableCollection<CartaoCozinha> CartoesCozinha { get; } = new();
    [ObservableProperty] private string _infoCozinha = "";
    /// <summary>
    /// Sector 0 means all sectors. Values 1 to 3 are cast directly to SetorPreparo.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SetorTodos), nameof(SetorCozinha), nameof(SetorBar), nameof(SetorPadaria))]
    private int _setor;                          // 0 todos · 1 cozinha · 2 bar · 3 padaria
    public bool SetorTodos { get => Setor == 0; set { if (value) Setor = 0; } }
    public bool SetorCozinha { get => Setor == 1; set { if (value) Setor = 1; } }
    public bool SetorBar { get => Setor == 2; set { if (value) Setor = 2; } }
    public bool SetorPadaria { get => Setor == 3; set { if (value) Setor = 3; } }
    /// <summary>
    /// Enables the undo button only after a single item has been advanced.
    /// </summary>
    [ObservableProperty] private bool _podeDesfazer;
    /// <summary>
    /// Holds only the last advanced item, so undo covers one step.
    /// </summary>
    private int? _ultimoAvancado;

    /// <summary>
    /// Changing the sector reloads the board. The task is not awaited.
    /// </summary>
    partial void OnSetorChanged(int value) => CarregarCozinhaAsync();

    private async Task CarregarCozinhaAsync()
    {
        await Rodar(async () =>
        {
            // 0 becomes null, meaning every sector. Any other value is cast, so the numbering must
            // match SetorPreparo.
            var setor = Setor == 0 ? (SetorPreparo?)null : (SetorPreparo)Setor;
            var itens = await Task.Run(() => _s.Cozinha(setor));
            // Items are grouped by order. The card's Desde is its oldest item's time, and its
            // items are sorted by time and then by id.
            var cartoes = itens.GroupBy(i => i.PedidoId)
                .Select(g =>
                {
                    var p = g.First().Pedido;
                    return new CartaoCozinha
                    {
                        PedidoId = g.Key, Rotulo = PedidoTexto.Rotulo(p), Tipo = PedidoTexto.Tipo(p.Tipo).ToUpperInvariant(),
                        Cliente = p.ClienteNome, Observacao = p.Observacao, Desde = g.Min(i => i.CriadoEm),
                        Pago = p.Status == StatusPedido.Finalizado,
                        Itens = g.OrderBy(i => i.CriadoEm).ThenBy(i => i.Id).Select(i => new ItemCozinha { Item = i }).ToList()
                    };
                })
                .OrderBy(c => c.Desde).ToList();
            // The collection is cleared and refilled with the cards, oldest first.
            CartoesCozinha.Clear();
            foreach (var ca in cartoes) CartoesCozinha.Add(ca);
            // Counts cards whose Minutos exceeds 20. The count appears in the info line only when
            // it is greater than zero.
            var atrasados = cartoes.Count(c => c.Minutos > 20);
            InfoCozinha = $"{itens.Count} item(ns) em {cartoes.Count} pedido(s){(atrasados > 0 ? $" · {atrasados} atrasado(s) (> 20 min)" : "")}" +
                          $" · atualizado às {DateTime.Now:HH:mm:ss}";
        });
    }

    [RelayCommand]
    private Task AvancarCozinha(ItemCozinha? item) => ExecutarAsync(async () =>
    {
        // A null item is ignored.
        if (item == null) return;
        var id = item.Id;
        var uid = Sessao.UsuarioId;
        await Task.Run(() => _s.AvancarItem(id, uid));
        // Remembers the item so DesfazerCozinha can step it back once.
        _ultimoAvancado = id;
        PodeDesfazer = true;
        await CarregarCozinhaAsync();
    });

    /// <summary>O pedido ficou pronto: marca os itens do setor como prontos de uma vez.</summary>
    [RelayCommand]
    private Task ProntoCozinha(CartaoCozinha? cartao) => ExecutarAsync(async () =>
    {
        if (cartao == null) return;
        var setor = Setor == 0 ? (SetorPreparo?)null : (SetorPreparo)Setor;
        var pedidoId = cartao.PedidoId;
        var uid = Sessao.UsuarioId;
        // Marks every item of this order in the current sector as ready. Sector 0 passes null.
        await Task.Run(() => _s.MarcarProntos(pedidoId, setor, uid));
        // A whole-card action clears the single-item undo.
        _ultimoAvancado = null;
        PodeDesfazer = false;
        await CarregarCozinhaAsync();
    });

    [RelayCommand]
    private Task DesfazerCozinha() => ExecutarAsync(async () =>
    {
        // Nothing to undo when no item was advanced, or after an undo has already been applied.
        if (_ultimoAvancado is not { } id) return;
        var uid = Sessao.UsuarioId;
        // Steps the item back, then clears the undo so it cannot be applied twice.
        await Task.Run(() => _s.VoltarItem(id, uid));
        _ultimoAvancado = null;
        PodeDesfazer = false;
        await CarregarCozinhaAsync();
    });
}
