/*
 * Lays out the dashboard to fit its width. On each width change it picks 1, 2 or 4 columns and,
 * below 820 px, stacks the side card of two grids under their first card. In the simple edition a
 * store panel takes the place of the first content section. Double-click or Enter on an alert row
 * runs the view model's open command with that alert's page.
 */
using Microsoft.Win32;
using PrireFen.Dominio;
using PrireFen.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace PrireFen.Desktop.Views;

public partial class PainelView : UserControl
{
    public static readonly DependencyProperty ColunasProperty =
        DependencyProperty.Register(nameof(Colunas), typeof(int), typeof(PainelView), new PropertyMetadata(4));

    public int Colunas
    {
        get => (int)GetValue(ColunasProperty);
        set => SetValue(ColunasProperty, value);
    }

    private bool? _empilhado;

    public PainelView()
    {
        InitializeComponent();

        if (EdicaoTela.Simples)
        {
            var loja = new PainelLojaView();
            loja.SetBinding(DataContextProperty, new Binding("Loja"));
            // Na edição simples o painel da loja fica sozinho: as seções do painel completo não carregam.
            Conteudo.Children[0].Visibility = Visibility.Collapsed;
            // Collapsing before inserting matters, because after the insert index 0 is the store
            // panel, not the section to hide.
            Conteudo.Children.Insert(0, loja);
        }

        SizeChanged += (_, e) =>
        {
            if (!e.WidthChanged)
                return;
            var larg = e.NewSize.Width;
            // For example, 700 px gives 2 columns and stacks, 850 px gives 2 columns side by side,
            // and 1000 px gives 4.
            Colunas = larg < 520 ? 1 : larg < 900 ? 2 : 4;
            Empilhar(larg < 820);
        };
    }

    private void Empilhar(bool empilhar)
    {
        // _empilhado starts null, so the first call always applies a layout, while a later call
        // with the same mode does nothing.
        if (_empilhado == empilhar)
            return;
        _empilhado = empilhar;

        foreach (var (grade, cartao, normal) in new[]
        {
            (GradeGraficos, (FrameworkElement)CartaoMaisVendidos, new GridLength(1.4, GridUnitType.Star)),
            (GradeEstoque, (FrameworkElement)CartaoMovimentos, new GridLength(1d, GridUnitType.Star))
        })
        {
            // Each grid has three columns: content, a 16 px gap and the card. Stacking shrinks the
            // last two to zero and moves the card to row 1 under the content, with a 16 px top
            // margin.
            grade.ColumnDefinitions[0].Width = empilhar ? new GridLength(1d, GridUnitType.Star) : normal;
            grade.ColumnDefinitions[1].Width = empilhar ? new GridLength(0d) : new GridLength(16d);
            grade.ColumnDefinitions[2].Width = empilhar ? new GridLength(0d) : new GridLength(1d, GridUnitType.Star);
            Grid.SetColumn(cartao, empilhar ? 0 : 2);
            Grid.SetRow(cartao, empilhar ? 1 : 0);
            cartao.Margin = empilhar ? new Thickness(0, 16, 0, 0) : new Thickness(0);
        }
    }

    /// <summary>Abre a tela de acerto do que o alerta (duplo clique ou Enter).</summary>
    private void AbrirAlertaSelecionado()
    {
        if (GradeAlertas.SelectedItem is PainelViewModel.AlertaPainel alerta
            && DataContext is PainelViewModel vm)
            vm.AbrirCommand.Execute(alerta.Pagina);
    }

    private void GradeAlertas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks that land inside a row open the alert, so a click on the header or on
        // blank space with a row still selected does nothing.
        if (e.OriginalSource is DependencyObject origem
            && ItemsControl.ContainerFromElement(GradeAlertas, origem) is DataGridRow)
            AbrirAlertaSelecionado();
    }

    private void GradeAlertas_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        AbrirAlertaSelecionado();
    }
}
