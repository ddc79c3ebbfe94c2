using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

public partial class PostoView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(20) };
    private PostoViewModel? _vm;

    public PostoView()
    {
        InitializeComponent();

        // Quando a janela encolhe abaixo de 900, o selo do automático some.
        SizeChanged += (_, e) => SeloAutomacao.Visibility = e.NewSize.Width < 900
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Com a tela visível, atualiza os dados em segundo plano a cada 20 segundos.
        _timer.Tick += async (_, _) =>
        {
            // The timer keeps ticking while the view is loaded but hidden; this check skips those
            // ticks.
            if (_vm is not null && IsVisible)
                await _vm.AtualizarSilenciosoAsync();
        };
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();

        // Unhooks the previous view model, so a replaced DataContext no longer calls Focar on this
        // view.
        DataContextChanged += (_, e) =>
        {
            if (_vm is not null) _vm.FocarQuantia -= Focar;
            _vm = e.NewValue as PostoViewModel;
            if (_vm is not null) _vm.FocarQuantia += Focar;
        };
    }

    /// <summary>
    /// Queued at Input priority rather than called directly, so focus moves only after
    /// higher-priority dispatcher work runs.
    /// </summary>
    private void Focar() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Abastecimentos.FocarQuantia());
}
