using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrireFen.Desktop.Views;

public partial class PostoLmcView : UserControl
{
    /// <summary>
    /// The wheel handler is registered with handledEventsToo, so it still runs when a grid inside
    /// has already marked the wheel event as handled.
    /// </summary>
    public PostoLmcView()
    {
        InitializeComponent();

        // Três colunas de movimentação na tela larga, duas quando a janela encolhe.
        Movimentacao.SizeChanged += (_, e) => Movimentacao.Columns =
            e.NewSize.Width < 560 ? 2 : 3;

        // A roda sobre uma tabela de registros rola a tela que a contém, não a tabela.
        AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler((_, e) =>
        {
            if (e.OriginalSource is not DependencyObject origem) return;
            var tabela = Acima<DataGrid>(origem);
            if (tabela is null) return;
            // The search starts above the grid, which skips the grid's own scroller. One wheel
            // notch (Delta 120) moves the outer view by 40 units.
            if (Acima<ScrollViewer>(VisualTreeHelper.GetParent(tabela)) is { } rolagem)
            {
                rolagem.ScrollToVerticalOffset(rolagem.VerticalOffset - e.Delta / 3.0);
                e.Handled = true;
            }
        }), handledEventsToo: true);
    }

    /// <summary>
    /// Follows visual parents for Visual and Visual3D and logical parents otherwise. Returns null
    /// when no ancestor is a T.
    /// </summary>
    private static T? Acima<T>(DependencyObject? o) where T : DependencyObject
    {
        while (o is not null and not T)
            o = o is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(o)
                : LogicalTreeHelper.GetParent(o);
        return o as T;
    }
}
