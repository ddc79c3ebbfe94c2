namespace PrireFen.Desktop.Views;

using System.Windows;
using System.Windows.Controls;
using Dominio;

public partial class CategoriasView : UserControl
{
    /// <summary>
    /// Only loads the XAML.
    /// </summary>
    public CategoriasView()
    {
        InitializeComponent();
    }
}
