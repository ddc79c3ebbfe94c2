/*
 * Product list screen: on load and on F3 from anywhere the search box takes focus, Down in the
 * search box carries focus into the grid, and Enter, Delete or a double-click on a row run the
 * view model's edit and delete commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrireFen.Desktop.ViewModels;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public partial class ProdutosView : UserControl
{
    public ProdutosView()
    {
        InitializeComponent();
        Loaded += (_, _) => CampoBusca.Focus();

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F3)  // o F3 vale para qualquer lugar da tela, não só no campo
            {
                CampoBusca.Focus();
                CampoBusca.SelectAll();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Null when the DataContext is not a ProdutosViewModel; every handler then does nothing.
    /// </summary>
    private ProdutosViewModel? Vm => DataContext as ProdutosViewModel;

    private void Grade_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only clicks landing on an element bound to a Produto count, so headers and empty space
        // do not open editing.
        if (e.OriginalSource is FrameworkElement { DataContext: Produto }) Vm?.EditarCommand.Execute(null);
    }

    private void Grade_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: Vm?.EditarCommand.Execute(null); e.Handled = true; break;
            case Key.Delete: Vm?.ExcluirCommand.Execute(null); e.Handled = true; break;
        }
    }

    private void CampoBusca_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Down || Grade.Items.Count == 0) return;
        // With nothing selected (-1), this selects the first row; an existing selection is kept.
        Grade.SelectedIndex = Math.Max(Grade.SelectedIndex, 0);
        // Forces row containers to be generated so ContainerFromIndex can find the just-selected
        // row.
        Grade.UpdateLayout();
        if (Grade.ItemContainerGenerator.ContainerFromIndex(Grade.SelectedIndex) is DataGridRow linha)
            linha.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        e.Handled = true;
    }
}
