using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Detalhe do pedido: cabeçalho, lançamento de itens e grade de itens.
/// Abaixo de 500px de largura a tela passa ao modo estreito.
/// </summary>
public partial class PedidosDetalheView : UserControl
{
    /// <summary>Menos de 500px de largura.</summary>
    public static readonly DependencyProperty EstreitoProperty =
        DependencyProperty.Register(nameof(Estreito), typeof(bool), typeof(PedidosDetalheView));
    public bool Estreito { get => (bool)GetValue(EstreitoProperty); private set => SetValue(EstreitoProperty, value); }

    public PedidosDetalheView()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // Strictly below 500, so exactly 500px keeps the wide layout.
            Estreito = e.NewSize.Width < 500;
            // Colunas das ações item a item: Auto na largura estreita,
            // proporcionais na larga.
            ColunaImprimir.Width = ColunaCancelar.Width = Estreito
                ? GridLength.Auto
                : new GridLength(1, GridUnitType.Star);
        };
        // Altura mínima do corpo: cabeçalho, lançamento e ações mais a área de
        // itens, publicada em Responsivo.AlturaMinima.
        LayoutUpdated += (_, _) =>
        {
            double fixo = Cabecalho.DesiredSize.Height + Lancamento.DesiredSize.Height
                        + AcoesItens.DesiredSize.Height;
            // Com folga de 88px sobre a parte fixa, a área de itens reserva 80;
            // sem ela, 170.
            bool folga = Rolagem.ActualHeight >= fixo + 88;
            double minimo = fixo + (folga ? 80 : 170);
            // Writes only when the change exceeds half a pixel, so later layout passes that reach
            // the same height don't set it again.
            if (Math.Abs(Responsivo.GetAlturaMinima(Corpo) - minimo) > 0.5)
                Responsivo.SetAlturaMinima(Corpo, minimo);
        };
    }

    private PedidosViewModel? Vm => DataContext as PedidosViewModel;

    /// <summary>Traz o rolador de volta ao lançamento e põe o cursor no campo.</summary>
    public void FocarItem()
    {
        // Deferred to Input priority so it runs after pending layout. The field may be hidden by
        // then, hence the check.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (!CampoItem.IsVisible)
                return;
            CampoItem.Focus();
            CampoItem.SelectAll();
            // Puts the entry area 6px below the top, clamped at 0; at Y=4 the offset is 0.
            if (Rolagem.ScrollableHeight > 0)
                Rolagem.ScrollToVerticalOffset(Math.Max(
                    0,
                    Lancamento.TransformToAncestor(Corpo).Transform(new Point()).Y - 6));
        });
    }

    /// <summary>Delete na grade cancela o item selecionado.</summary>
    private void GradeItens_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When the command can't run, Delete is left unhandled and reaches the grid.
        if (e.Key == Key.Delete && Vm is { } vm && vm.CancelarItemCommand.CanExecute(null))
        {
            Vm.CancelarItemCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Leva a seleção da grade ao ViewModel (imprimir e desmarcar item a item).</summary>
    private void GradeItens_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Vm == null)
            return;
        // Rebuilt on every change so the list always mirrors the grid; an empty selection leaves
        // it empty.
        Vm.ItensMarcados.Clear();
        Vm.ItensMarcados.AddRange(GradeItens.SelectedItems.OfType<ItemLinha>());
    }
}
