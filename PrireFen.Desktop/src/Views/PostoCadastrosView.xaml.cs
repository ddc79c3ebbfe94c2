/*
 * Code-behind for a control whose content comes entirely from XAML.
 */
using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

public partial class PostoCadastrosView : UserControl
{
    public PostoCadastrosView() => InitializeComponent();
}
