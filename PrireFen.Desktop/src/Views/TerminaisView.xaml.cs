using System.Windows.Controls;

using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Tela de Configurações → Terminais: lista os computadores e permite renomeá-los.
/// </summary>
public partial class TerminaisView : UserControl
{
    /// <summary>
    /// The ViewModel comes by inheritance from the window that hosts this view.
    /// </summary>
    public TerminaisView()
    {
        InitializeComponent();
    }
}
