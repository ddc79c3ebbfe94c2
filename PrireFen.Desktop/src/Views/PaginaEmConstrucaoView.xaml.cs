using System.Windows;
using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

/// <summary>Tela provisória para páginas que ainda não têm tela própria no desktop.</summary>
public sealed class PaginaEmConstrucaoView : UserControl
{
    public PaginaEmConstrucaoView()
    {
        // The content is built in code, with no XAML: a single centred message.
        Content = new TextBlock
        {
            Text = "Esta página ainda não está pronta.",
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }
}
