using System.Windows;
using System.Windows.Controls;

namespace PrireFen.Desktop.Views;

/// <summary>Painel da loja: grades de cartões com o número de colunas ajustado à largura do painel.</summary>
public partial class PainelLojaView : UserControl
{
    public static readonly DependencyProperty ColunasProperty =
        DependencyProperty.Register(nameof(Colunas), typeof(int), typeof(PainelLojaView),
            new PropertyMetadata(4));
    public static readonly DependencyProperty Colunas3Property =
        DependencyProperty.Register(nameof(Colunas3), typeof(int), typeof(PainelLojaView),
            new PropertyMetadata(3));

    /// <summary>Colunas das grades de cartões.</summary>
    public int Colunas { get => (int)GetValue(ColunasProperty); set => SetValue(ColunasProperty, value); }

    /// <summary>Colunas da grade Primeira Vez, que tem três atalhos.</summary>
    public int Colunas3 { get => (int)GetValue(Colunas3Property); set => SetValue(Colunas3Property, value); }

    public PainelLojaView()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // Height-only resizes leave both grids unchanged.
            if (!e.WidthChanged) return;
            var w = e.NewSize.Width;
            // Cards use 1, 2 or 4 columns, with no 3-column step. At 700 wide the cards use 2
            // columns and the three-shortcut grid 1; that grid is either stacked or one row of 3.
            Colunas = w < 520 ? 1 : w < 900 ? 2 : 4;
            Colunas3 = w < 760 ? 1 : 3;
        };
    }
}
