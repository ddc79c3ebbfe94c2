using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

public partial class PostoAbastecimentosView : UserControl
{
    public PostoAbastecimentosView() => InitializeComponent();

    /// <summary>Traz a quantidade à vista e deixa pronta para digitar.</summary>
    public void FocarQuantia()
    {
        CampoQuantia.BringIntoView();
        CampoQuantia.Focus();
        // Selecting the old value means typing replaces it.
        CampoQuantia.SelectAll();
    }
}
