using System.Data;
using System.Windows;
using System.Windows.Controls;

using PrireFen.Dados.Relatorios;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Aba "Relatórios". O ViewModel expõe o catálogo e a fonte de cada tipo; a <see cref="DataGrid"/> é gerada
/// a partir do que a consulta devolveu, com largura máxima limitada — as colunas de descrição ganham mais espaço.
/// </summary>
public partial class RelatoriosView : UserControl
{
    public RelatoriosView()
    {
        InitializeComponent();
        Loaded += (_, _) => MarcarTipo();
    }

    private RelatoriosViewModel? Vm => DataContext as RelatoriosViewModel;

    /// <summary>
    /// On load, checks the radio button of the type the ViewModel already holds, so a selection
    /// made before the view existed shows up.
    /// </summary>
    private void MarcarTipo()
    {
        if (Vm is null)
        {
            return;
        }
        foreach (var item in ListaTipos.Items)
        {
            // Items whose container or template is not ready yet are skipped without error.
            if (ListaTipos.ItemContainerGenerator.ContainerFromItem(item) is ContentPresenter presenter
                && presenter.ContentTemplate is not null
                && VisualTreeHelperFind<RadioButton>(presenter) is { } radio
                && Equals(radio.Tag, Vm.TipoSelecionado))
            {
                radio.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree; returns the first match, or null when there is none.
    /// </summary>
    private static T? VisualTreeHelperFind<T>(DependencyObject o) where T : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(o); i++)
        {
            var filho = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
            if (filho is T achado)
            {
                return achado;
            }
            if (VisualTreeHelperFind<T>(filho) is { } outro)
            {
                return outro;
            }
        }
        return null;
    }

    /// <summary>
    /// Setting IsChecked in MarcarTipo also raises this, and writes back the same type.
    /// </summary>
    private void Tipo_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: CatalogoRelatorios.Info info } && Vm is not null)
        {
            Vm.TipoSelecionado = info;
        }
    }

    /// <summary>Cabeçalhos vêm da legenda da <see cref="DataColumn"/> e números ficam à direita.</summary>
    private void Grade_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        // Columns missing from the table keep their generated header and width.
        var coluna = Vm?.Previa?.Table?.Columns[e.PropertyName];
        if (coluna is null)
        {
            return;
        }
        e.Column.Header = coluna.Caption;
        if (e.Column is DataGridTextColumn texto
            && coluna.ExtendedProperties["direita"] is true)
        {
            texto.ElementStyle = (Style)FindResource("CelulaDireita");
        }
        // Columns flagged "largo" may grow to 420 px; all others stop at 220 px.
        e.Column.MaxWidth = coluna.ExtendedProperties["largo"] is true ? 420 : 220;
    }
}
