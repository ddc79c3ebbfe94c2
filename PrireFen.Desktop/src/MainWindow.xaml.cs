/*
 * Hosts the main window, bound to a MainViewModel, and replays an entry animation whenever the
 * view model reports a new page name. On load it opens Vendas for a cashier session or loads the
 * dashboard otherwise, then polls modules every 60 seconds and updates on Atualizador.Intervalo.
 * Resizing recomputes sizes and margins, and logging out starts a new session.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PrireFen.Desktop.ViewModels;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm = new();
    private readonly DispatcherTimer _timerModulos = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Both timers start only in Loaded, after the first module check completes, and stop in
    /// Closed.
    /// </summary>
    private readonly DispatcherTimer _timerAtualizacao = new() { Interval = Atualizador.Intervalo };

    public MainWindow()
    {
        InitializeComponent();

        if (Edicao.Atual.Gratuita)
        {
            MarcaEdicao.Text = "Commerce Free";
            Title = Edicao.Atual.Nome;
        }

        CatalogoPaginas.RegistrarTemplates(Resources);
        DataContext = _vm;
        // Only simple mode swaps the window key bindings for numbered page shortcuts.
        if (_vm.Simples) AtalhosSimples();

        _vm.PropertyChanged += (_, e) =>
        {
            // Other property changes are ignored, so only page switches replay the animation.
            if (e.PropertyName == nameof(MainViewModel.PaginaNome)) AnimarEntrada();
        };

        Loaded += async (_, _) =>
        {
            // A cashier session lands directly on Vendas and skips loading the dashboard.
            if (Sessao.EhCaixa)
                _vm.Navegar("Vendas");
            else
                _vm.Painel.CarregarAsync();
            _vm.VerificarAtualizacaoAsync();
            await _vm.VerificarModulosAsync();
            _timerModulos.Start();
            _timerAtualizacao.Start();
        };
        _timerModulos.Tick += async (_, _) => await _vm.VerificarModulosAsync();

        _timerAtualizacao.Tick += async (_, _) => await _vm.VerificarAtualizacaoAsync();

        Closed += (_, _) =>
        {
            _timerModulos.Stop();
            _timerAtualizacao.Stop();
        };
        Raiz.SizeChanged += (_, e) => AjustarLayout(e.NewSize);
    }

    private void AnimarEntrada()
    {
        var duracao = new Duration(TimeSpan.FromMilliseconds(220));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Opacity fades from 0 to 1 while the slide moves from 10 to 0, both over 220 ms with
        // ease-out.
        Conteudo.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, duracao) { EasingFunction = ease });
        Deslize.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, duracao) { EasingFunction = ease });
    }

    private void AjustarLayout(Size area)
    {
        // Example: a 1100×700 area is compact but not low, giving a 204 menu column, 18 side
        // padding and a size-26 title.
        var compacta = area.Width < 1184;
        var baixa = area.Height < 660;

        ColunaMenu.Width = new GridLength(compacta ? 204 : 236);
        TituloPagina.FontSize = baixa ? 21 : 26;
        Marca.Margin = new Thickness(20, baixa ? 14 : 24, 12, baixa ? 10 : 16);

        var preenchimento = compacta ? 18d : 32d;
        Cabecalho.Margin = new Thickness(preenchimento, baixa ? 10 : 22, preenchimento, baixa ? 8 : 16);
        Conteudo.Margin = new Thickness(preenchimento, 0, preenchimento, baixa ? 12 : 24);
    }

    /// <summary>No modo simples os nomes são jargão — numeramos as páginas, que é como o
    /// lojista aprende a pensar: "para vender, aperta Ctrl+2".</summary>
    private void AtalhosSimples()
    {
        // Clearing drops bindings set elsewhere; Key.D1 + i gives Ctrl+1 to the first shortcut,
        // Ctrl+2 to the second.
        InputBindings.Clear();
        var atalhos = _vm.AtalhosMenu();
        for (var i = 0; i < atalhos.Count; i++)
            InputBindings.Add(new KeyBinding(_vm.NavegarCommand, Key.D1 + i, ModifierKeys.Control)
            {
                CommandParameter = atalhos[i]
            });
    }

    public MainViewModel ViewModel => _vm;

    private void Sair_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialogo.Confirmar("Sair do sistema e voltar para a tela de login?")) return;
        var app = (App)Application.Current;
        // Explicit shutdown keeps the application running after Close so IniciarSessao can begin a
        // new login.
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Close();
        app.IniciarSessao();
    }
}
