using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PrireFen.Desktop;

/// <summary>
/// Rolagem que se ajusta ao tamanho da janela:
/// • a página ocupa pelo menos a altura disponível e só rola quando não cabe;
/// • rola pela roda do mouse, pela barra e por Page Up/Down;
/// • um painel interno que ainda pode rolar na direção da roda fica com ela.
/// Garante a área e avisa a página do tamanho disponível para ela se acomodar.
/// </summary>
public sealed class RolagemPagina : ScrollViewer
{
    private const double Lado = 12;   // ar de cada lado: alinha com o título e o botão
    private const double Cima = 4;

    /// <summary>
    /// Reserva a faixa da barra de rolagem NO LADO DIREITO (10 px em Auto), pois
    /// o painel da aba precisa ser um retângulo uniforme: com o mesmo recuo nos dois
    /// lados o painel parecia torto ou escorregado por causa da ausência da barra
    /// quando o conteúdo cabe. A reserva mantém conteúdo e rolagem no mesmo lugar.
    /// </summary>
    private const double Barra = 10;

    public RolagemPagina()
    {
        Focusable = false;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Negative margin cancels the inset MeasureOverride gives the page, so viewer and bar
        // reach the parent's edges.
        Margin = new Thickness(-Lado, -Cima, -Lado, -Cima);
    }

    protected override Size MeasureOverride(Size c)
    {
        if (Content is FrameworkElement pagina && !double.IsInfinity(c.Height))
        {
            // A página ocupa pelo menos a área de rolagem (botões e rodapé no chão).
            // Só rola quando de fato não cabe e evita janela que cresce até o infinito.
            double area = Math.Max(0, c.Height - 2 * Cima);
            // Example: 600 px offered gives area 592; a page needing 500 stretches to 592, one
            // needing 800 keeps 800 and scrolls.
            double alvo = Math.Max(area, Responsivo.AlturaDaPagina(pagina));
            // While scrolling, the right margin is 12 − 10 = 2, so the bar fills the right inset
            // without shifting content.
            pagina.Margin = new Thickness(Lado, Cima, alvo > area ? Lado - Barra : Lado, Cima);
            // Set only on a real change; each set invalidates layout again.
            if (double.IsNaN(pagina.Height) || Math.Abs(pagina.Height - alvo) > 0.01)
                pagina.Height = alvo;
        }
        return base.MeasureOverride(c);
    }

    // ── teclado: só Page Up/Down rolam a página ───────────────
    // e só quando há o que rolar; as demais teclas ficam para os controles.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (ScrollableHeight > 0 && e.Key is Key.PageUp or Key.PageDown)
            base.OnKeyDown(e);
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        if (e.Handled || ScrollableHeight <= 0) return;

        // um painel com rolagem própria entre o cursor e a página, que ainda
        // pode rolar na direção da roda, fica com ela.
        for (var p = e.OriginalSource as DependencyObject; p != null && p != this;
             p = p is Visual or Visual3D ? VisualTreeHelper.GetParent(p) : LogicalTreeHelper.GetParent(p))
        {
            // The 0.5 px tolerance treats an inner viewer within half a pixel of its end as
            // finished.
            if (p is ScrollViewer sv && sv.ScrollableHeight > 0 &&
                (e.Delta > 0 ? sv.VerticalOffset > 0.5
                             : sv.VerticalOffset < sv.ScrollableHeight - 0.5)) return;
        }
        // One 120-unit notch moves 48 px; positive delta scrolls up.
        ScrollToVerticalOffset(VerticalOffset - e.Delta / 120.0 * 48);
        e.Handled = true;
    }
}
