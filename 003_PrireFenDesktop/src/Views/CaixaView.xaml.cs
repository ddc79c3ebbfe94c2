namespace PrireFen.Desktop.Views;

using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dados.Repositorios;
using Dominio;

public partial class CaixaView : UserControl
{
    /// <summary>
    /// Only loads the XAML; LateralConteudo starts as an empty panel.
    /// </summary>
    public CaixaView()
    {
        InitializeComponent();
    }
}
