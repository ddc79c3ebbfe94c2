using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

public partial class PostoTanquesView : UserControl
{
    public PostoTanquesView()
    {
        // The column count, 1 or 2, goes into Tag, not into a Columns property.
        InitializeComponent();

        // Na tela inteira o nível cabe lado a lado; abaixo de 440 cada combustível fica
        // embaixo do outro.
        ListaNiveis.SizeChanged += (_, e) =>
            ListaNiveis.Tag = e.NewSize.Width < 440 ? 1 : 2;
    }
}
