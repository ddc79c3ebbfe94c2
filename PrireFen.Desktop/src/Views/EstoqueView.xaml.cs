using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

/// <summary>Página de movimentação de estoque: a lista dos movimentos do período e os botões de entrada por nota
/// e de novo movimento. Tudo fica no <see cref="ViewModels.EstoqueViewModel"/>.</summary>
public partial class EstoqueView : UserControl
{
    public EstoqueView()
    {
        InitializeComponent();
    }
}
