using System.Windows;
using System.Windows.Controls;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Tela "Módulos": as famílias de cadastros e, neste painel, a ativação do sistema e as licenças.
/// O número de colunas das famílias e dos módulos se refaz ao redimensionar a janela.</summary>
public partial class ModulosView : UserControl
{
    public static readonly DependencyProperty ColunasSegmentosProperty =
        DependencyProperty.Register(nameof(ColunasSegmentos), typeof(int), typeof(ModulosView),
            new PropertyMetadata(3));
    public static readonly DependencyProperty ColunasModulosProperty =
        DependencyProperty.Register(nameof(ColunasModulos), typeof(int), typeof(ModulosView),
            new PropertyMetadata(2));

    public int ColunasSegmentos { get => (int)GetValue(ColunasSegmentosProperty); set => SetValue(ColunasSegmentosProperty, value); }
    public int ColunasModulos { get => (int)GetValue(ColunasModulosProperty); set => SetValue(ColunasModulosProperty, value); }

    public ModulosView()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            if (!e.WidthChanged) return;
            var w = e.NewSize.Width;
            // Only width changes matter. Below 560 families use 1 column, below 820 2, below 1600
            // 3, and from 1600 they jump straight to 5. For example, 700 wide gives 2 family
            // columns and 1 module column.
            ColunasSegmentos = w < 560 ? 1 : w < 820 ? 2 : w < 1600 ? 3 : 5;
            ColunasModulos = w < 900 ? 1 : 2;
        };
    }
}
