using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

public partial class PostoPistaView : UserControl
{
    public PostoPistaView()
    {
        // The breakpoint reads the width of the whole view, not of the indicator grid.
        InitializeComponent();

        // Quatro indicadores no monitor cheio, dois quando a janela encolhe.
        SizeChanged += (_, e) => Indicadores.Columns = e.NewSize.Width < 800 ? 2 : 4;
    }
}
