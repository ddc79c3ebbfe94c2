/*
 * A page-level ScrollViewer that makes its content at least as tall as the viewport and scrolls it
 * by the wheel and by Page Up/Down only. The negative margin widens the viewer past its slot, and
 * MeasureOverride gives that space back as content margin. A wheel turn first goes to any inner
 * ScrollViewer that can still move in that direction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrireFen.Desktop;

/// <summary>
/// Rolagem contínua para uma página inteira: o cartão sobe neste quadro mesmo quando ainda não coube
/// na altura da janela, e as margens empurram o final de verdade acima da barra da rodapé do aplicativo.
/// </summary>
public sealed class RolagemPagina : ScrollViewer
{
    private const double Lado = 12;
    private const double Cima = 4;
    private const double Barra = 10;

    public RolagemPagina()
    {
        Focusable = false;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Margin = new Thickness(-Lado, -Cima, -Lado, -Cima);
    }

    protected override Size MeasureOverride(Size c)
    {
        if (Content is FrameworkElement conteudo && !double.IsInfinity(c.Height))
        {
            // The 8 covers the 4-pixel top and bottom content margins. Example: 600 available
            // gives 592, and a page needing 800 gets Height 800 and a right margin of 2. The
            // extent then exceeds the viewport, so the Auto scrollbar appears.
            double meio = Math.Max(0, c.Height - 8);
            double altura = Math.Max(meio, Responsivo.AlturaDaPagina(conteudo));
            conteudo.Margin = new Thickness(Lado, Cima, altura > meio ? 2 : Lado, Cima);
            // Height is written only on a real change, since each write invalidates layout again.
            if (double.IsNaN(conteudo.Height) || Math.Abs(conteudo.Height - altura) > 0.01)
                conteudo.Height = altura;
        }
        return base.MeasureOverride(c);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (ScrollableHeight > 0 && e.Key is Key.PageDown or Key.PageUp)
            base.OnKeyDown(e);
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        if (e.Handled || ScrollableHeight <= 0) return;

        for (DependencyObject? origem = e.OriginalSource as DependencyObject; origem != null && origem != this;)
        {
            if (origem is ScrollViewer interno && interno.ScrollableHeight > 0
                && (e.Delta > 0 ? interno.VerticalOffset > 0.5
                                : interno.VerticalOffset < interno.ScrollableHeight - 0.5))
                return;

            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so text elements such as
            // Run climb through the logical tree.
            origem = origem is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(origem)
                : LogicalTreeHelper.GetParent(origem);
        }

        // Each 120-unit notch moves 48 pixels, so Delta -120 adds 48 to the offset.
        ScrollToVerticalOffset(VerticalOffset - e.Delta / 120d * 48);
        e.Handled = true;
    }
}
