namespace PrireFen.Desktop.Views;

using System.Windows;
using System.Windows.Controls;
using Dominio;

public partial class CategoriasView : UserControl
{
    /// <summary>
    /// Only loads the XAML; CampoNome starts empty with no validation here.
    /// </summary>
    public CategoriasView()
    {
        InitializeComponent();
    }
}
