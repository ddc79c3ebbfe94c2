using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dominio;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views;

public partial class FinanceiroView : UserControl
{
    /// <summary>
    /// Exposed as a dependency property so it can be bound. It is set only from code.
    /// </summary>
    public static readonly DependencyProperty BaixaProperty =
        DependencyProperty.Register(nameof(Baixa), typeof(bool), typeof(FinanceiroView));

    private RolagemPagina? _rolagem;

    /// <summary>Área de rolagem com menos de 600 px de altura.</summary>
    public bool Baixa
    {
        get => (bool)GetValue(BaixaProperty);
        private set => SetValue(BaixaProperty, value);
    }

    public FinanceiroView()
    {
        InitializeComponent();

        SizeChanged += (_, _) =>
        {
            AjustarAltura();

            // procura uma vez a rolagem da página e passa a acompanhar a altura dela
            if (_rolagem is null)
            {
                // Walks up the visual tree to the nearest RolagemPagina. If none is found yet, the
                // search repeats on the next size change.
                for (var pai = VisualTreeHelper.GetParent(this); pai is not null && _rolagem is null;
                    pai = VisualTreeHelper.GetParent(pai))
                {
                    _rolagem = pai as RolagemPagina;
                }
                if (_rolagem is not null)
                {
                    _rolagem.SizeChanged += (_, e) => Baixa = e.NewSize.Height < 600;
                    var h = _rolagem.ActualHeight;
                    // A height of 0 means not yet laid out, so it is not treated as low.
                    Baixa = h > 0 && h < 600;
                }
            }
        };
    }

    private void Abas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // o SelectionChanged também sobe das grades e combos das abas: só conta o do próprio TabControl
        if (e.OriginalSource == sender)
        {
            AjustarAltura();
        }
    }

    private void AjustarAltura()
    {
        // There are two width bands, below 800 px and below 1000 px. Narrower views get a taller
        // minimum height. Example: tab 0 at 900 px wide gets 640, and at 700 px it gets 1060.
        var larga = ActualWidth < 800;
        var média = ActualWidth < 1000;

        // Indexes follow the tab order, so moving a tab means updating this table.
        Responsivo.SetAlturaMinima(this,
            Abas.SelectedIndex switch
            {
                0 or 1 => larga ? 1060 : média ? 640 : 560,
                2 => larga ? 900 : 720,
                3 => larga ? 640 : 540,
                4 => larga ? 1000 : média ? 600 : 540,
                5 => larga ? 600 : 500,
                _ => 480
            });
    }

    /// <summary>Duplo clique ou Enter num título: baixa se puder; senão, abre para editar.</summary>
    private static void AbrirTitulo(DataGrid grade)
    {
        if (grade.DataContext is not TitulosFinanceiroViewModel model || model.Selecionado is null)
        {
            return;
        }

        // Settling comes first. Editing is offered only when settling is not allowed.
        if (model.BaixarCommand.CanExecute(null))
        {
            model.BaixarCommand.Execute(null);
        }
        else if (model.EditarCommand.CanExecute(null))
        {
            model.EditarCommand.Execute(null);
        }
    }

    private void GradeTitulos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grade && EmLinha(e.OriginalSource))
        {
            AbrirTitulo(grade);
        }
    }

    // Enter na grade faz o mesmo que o duplo clique
    private void GradeTitulos_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Acts only on Enter with a selected row. Marking the event handled keeps the DataGrid
        // from moving the selection down a row.
        if (e.Key != Key.Enter || sender is not DataGrid { SelectedItem: not null } grade)
        {
            return;
        }

        e.Handled = true;
        AbrirTitulo(grade);
    }

    /// <summary>Duplo clique numa conta do plano: abre para editar.</summary>
    private void GradePlano_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid grade
            && grade.DataContext is PlanoFinanceiroViewModel model
            && EmLinha(e.OriginalSource)
            && model.EditarPlanoCommand.CanExecute(null))
        {
            model.EditarPlanoCommand.Execute(null);
        }
    }

    /// <summary>
    /// O duplo clique chega de qualquer ponto da grade (cabeçalho, área vazia).
    /// Só conta quando o clique cai em cima de uma linha.
    /// </summary>
    private static bool EmLinha(object origem)
    {
        var atual = origem as DependencyObject;
        while (atual != null)
        {
            if (atual is DataGridRow)
            {
                return true;
            }
            // Reaching the grid without passing a row means a header or empty area was clicked.
            if (atual is DataGrid)
            {
                return false;
            }

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Other elements, such as
            // text runs, are walked through the logical tree instead.
            atual = atual is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(atual)
                : LogicalTreeHelper.GetParent(atual);
        }

        return false;
    }
}
