/*
 * Keeps the order screen's view model informed of whether the view is visible, and lets keyboard
 * shortcuts and the view model move focus to the number field or the detail item. The Focar
 * subscription and the Visivel flag follow DataContext changes, loading, unloading and visibility,
 * so a replaced view model stops receiving focus requests.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

/// <summary>Operação pelo teclado: F2 vai ao número da comanda/mesa, F3 ao item no detalhe.</summary>
public partial class PedidosView : UserControl
{
    public static readonly DependencyProperty EstreitaProperty =
        DependencyProperty.Register(nameof(Estreita), typeof(bool), typeof(PedidosView));
    public bool Estreita { get => (bool)GetValue(EstreitaProperty); private set => SetValue(EstreitaProperty, value); }

    public PedidosView()
    {
        InitializeComponent();
        // Estreita is true below 800 pixels of width: 799 gives true, 800 gives false.
        SizeChanged += (_, e) => Estreita = e.NewSize.Width < 800;
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is PedidosViewModel antes) { antes.Focar -= AoFocar; antes.Visivel = false; }
            if (e.NewValue is PedidosViewModel depois) { depois.Focar += AoFocar; depois.Visivel = IsVisible; }
        };
        IsVisibleChanged += (_, _) => { if (Vm is { } v) v.Visivel = IsVisible; };
        Unloaded += (_, _) => { if (Vm is { } v) v.Visivel = false; };
        Loaded += (_, _) =>
        {
            if (Vm is { } v) v.Visivel = IsVisible;
            AoFocar("numero");
        };
        // The preview event sees F2 and F3 before the focused child handles them.
        PreviewKeyDown += AoTeclar;
    }

    PedidosViewModel? Vm => DataContext as PedidosViewModel;

    void AoTeclar(object sender, KeyEventArgs e)
    {
        if (Vm is not { } v) return;
        if (e.Key == Key.F2 && v.Aba == 0) { AoFocar("numero"); e.Handled = true; }
        else if (e.Key == Key.F3 && v.Aba != 2) { AoFocar("item"); e.Handled = true; }
    }

    /// <summary>
    /// Focus is queued at Input priority, so it runs after dispatcher work of higher priority, such
    /// as layout, is done.
    /// </summary>
    void AoFocar(string alvo) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
    {
        if (alvo == "item") Detalhe.FocarItem();
        else if (alvo == "numero" && CampoNumero.IsVisible) CampoNumero.Focus();
    }));
}
