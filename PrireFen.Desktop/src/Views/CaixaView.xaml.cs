namespace PrireFen.Desktop.Views;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dominio;

public partial class CaixaView : UserControl
{
    /// <summary>
    /// Only loads the XAML; everything on the page is bound to CaixaViewModel.
    /// </summary>
    public CaixaView()
    {
        InitializeComponent();
    }
}
