/*
 * Code-behind for the suppliers view; it only loads its XAML components.
 */
using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

public partial class FornecedoresView : UserControl
{
    public FornecedoresView()
    {
        InitializeComponent();
    }
}
