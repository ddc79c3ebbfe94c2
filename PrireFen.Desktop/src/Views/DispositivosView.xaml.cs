/*
 * Code-behind for the device grid: a size handler drops the explanatory text on narrow layouts,
 * double-click or Enter on a row runs the view model's edit command, and Delete runs its delete
 * command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

public partial class DispositivosView : UserControl
{
    public DispositivosView()
    {
        InitializeComponent();
        // Below 800 px wide the explanation is emptied rather than collapsed.
        SizeChanged += (_, e) =>
            ExplicaComputador.Text = e.NewSize.Width < 800 ? "" : "— balança, gaveta e portas COM são usadas por quem está ligado aqui.";
    }

    private DispositivosViewModel? Vm => DataContext as DispositivosViewModel;

    private void Grade_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks that land inside a data row trigger an edit; clicks on headers or on
        // empty grid space are ignored.
        if (e.OriginalSource is System.Windows.DependencyObject dep
            && ItemsControl.ContainerFromElement(Grade, dep) is DataGridRow)
            Vm?.EditarCommand.Execute(null);
    }

    private void Grade_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        if (e.Key == Key.Enter)
        {
            // Marking Enter and Delete as handled stops the DataGrid's own handling of these keys,
            // so only the commands act, with no parameter.
            e.Handled = true;
            vm.EditarCommand.Execute(null);
        }
        else if (e.Key == Key.Delete)
        {
            e.Handled = true;
            vm.ExcluirCommand.Execute(null);
        }
    }
}
