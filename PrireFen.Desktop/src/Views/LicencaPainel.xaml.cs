using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Tela de licença embutida, em forma de controle.
/// </summary>
public partial class LicencaPainel : UserControl
{
    /// <summary>
    /// Only builds the controls from the XAML. This class adds no behaviour of its own.
    /// </summary>
    public LicencaPainel()
    {
        InitializeComponent();
    }
}
