/*
 * Code-behind for the stock control view: it follows its ControleEstoqueViewModel to move focus on
 * request and to resize the layout by tab and width. Ligar swaps subscriptions when DataContext
 * changes, detaches on Unloaded and reattaches on Loaded, so handlers do not pile up across
 * reloads. AjustarAltura sets a minimum height through Responsivo.SetAlturaMinima, and the
 * inventory summary's scroll area is capped so that the list row keeps its minimum height. A
 * double-click or Enter on the item grid opens the selected item through the view model's edit
 * command.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

public partial class ControleEstoqueView : UserControl
{
    private PrireFen.Desktop.ViewModels.ControleEstoqueViewModel? _vm;
    private const double AlturaMinimaResumo = 120;

    public ControleEstoqueView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Ligar(DataContext as PrireFen.Desktop.ViewModels.ControleEstoqueViewModel);
        Unloaded += (_, _) => Ligar(null);
        // Reattaches only when _vm is null, which is the state Unloaded leaves behind.
        Loaded += (_, _) => { if (_vm is null) { Ligar(DataContext as PrireFen.Desktop.ViewModels.ControleEstoqueViewModel); } };
        SizeChanged += (_, _) => AjustarAltura();
    }

    private void Ligar(PrireFen.Desktop.ViewModels.ControleEstoqueViewModel? vm)
    {
        // The old view model is detached first, so switching DataContext never leaves handlers on
        // two view models.
        if (_vm is not null)
        {
            _vm.PedirFoco -= Focar;
            _vm.PropertyChanged -= Vm_PropertyChanged;
        }

        _vm = vm;
        if (_vm is null)
        {
            return;
        }

        _vm.PedirFoco += Focar;
        _vm.PropertyChanged += Vm_PropertyChanged;
        AjustarAltura();
    }

    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only property names starting with "Aba", the tab flags, trigger a new height.
        if (e.PropertyName?.StartsWith("Aba", StringComparison.Ordinal) == true)
        {
            AjustarAltura();
        }
    }

    private void AjustarAltura()
    {
        // ActualWidth is 0 before the first layout pass, so there is nothing to measure yet.
        if (_vm is null || ActualWidth <= 0)
        {
            return;
        }

        var compacto = ActualWidth < 800;
        var medio = ActualWidth < 1000;
        // Arms are tried in order, so the compact width wins over the medium one; for example,
        // width 900 on the inventory tab gives 680, and width 700 on the losses tab gives 1080.
        Responsivo.SetAlturaMinima(this, _vm switch
        {
            { AbaPerdas: true } => compacto ? 1080 : 550,
            { AbaInventario: true } when compacto => 860,
            { AbaInventario: true } when medio => 680,
            { AbaInventario: true } => 570,
            { AbaDepositos: true } when compacto => 820,
            { AbaDepositos: true } => 520,
            _ when compacto => 600,
            _ => 540,
        });
    }

    /// <summary>
    /// BeginInvoke at Input priority defers the focus change until pending dispatcher work has run;
    /// unknown field names are ignored.
    /// </summary>
    private void Focar(string campo) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
    {
        TextBox? alvo = campo switch
        {
            "qtdContagem" => CampoQtdContagem,
            "codigoContagem" => CampoCodigoContagem,
            "qtdPerda" => CampoQtdPerda,
            "buscaPerda" => CampoBuscaPerda,
            _ => null,
        };
        if (alvo is null)
        {
            return;
        }

        alvo.Focus();
        Keyboard.Focus(alvo);
        // Selecting the whole text lets the next keystrokes replace the old value.
        alvo.SelectAll();
    }));

    private void AbaInventarioGrade_SizeChanged(object sender, SizeChangedEventArgs e) => AjustarResumoInventario();

    private void AjustarResumoInventario()
    {
        var alturaDisponivel = AbaInventarioGrade.ActualHeight;
        if (alturaDisponivel <= 0)
        {
            return;
        }

        var espacoDoCartao = CartaoResumoInventario.Padding.Top + CartaoResumoInventario.Padding.Bottom
                             + CartaoResumoInventario.BorderThickness.Top + CartaoResumoInventario.BorderThickness.Bottom
                             + CartaoResumoInventario.Margin.Top + CartaoResumoInventario.Margin.Bottom;
        // For example, a 600 grid with a list minimum of 300 and 40 of card padding, border and
        // margin gives 260; any result below 120 is raised to 120.
        var alturaLimite = Math.Max(AlturaMinimaResumo, Math.Floor(alturaDisponivel - LinhaListaInventarios.MinHeight - espacoDoCartao));

        // Assigning only when the limit changes by at least one pixel avoids resetting the height
        // for sub-pixel differences.
        if (Math.Abs(RolagemResumoInventario.MaxHeight - alturaLimite) >= 1)
        {
            RolagemResumoInventario.MaxHeight = alturaLimite;
        }
    }

    private void GradeItens_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GradeItens.SelectedItem is ItemInventarioInfo it)
        {
            _vm?.EditarItemCommand.Execute(it);
        }
    }

    /// <summary>
    /// PreviewKeyDown catches Enter before the grid handles it, and Handled stops the grid's own
    /// Enter behaviour.
    /// </summary>
    private void GradeItens_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && GradeItens.SelectedItem is ItemInventarioInfo it)
        {
            e.Handled = true;
            _vm?.EditarItemCommand.Execute(it);
        }
    }
}
