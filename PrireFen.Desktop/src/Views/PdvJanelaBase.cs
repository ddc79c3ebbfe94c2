/*
 * Base for dialog windows built in code: the constructor applies shared styles and picks an owner,
 * and helpers build a header, buttons and a right-aligned footer. Every style and brush comes from
 * FindResource, so the named resources must exist where the window can reach them.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrireFen.Desktop.Views;

public abstract class PdvJanelaBase : Window
{
    protected PdvJanelaBase(string titulo, double largura)
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = titulo;
        Width = largura;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The active window is preferred over the main window; it is used as owner only if it is
        // loaded and not this window, otherwise the dialog is centered on screen.
        var dono = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        if (dono != null && dono != this && dono.IsLoaded)
        {
            Owner = dono;
            return;
        }
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    protected Border Rodape(params Button[] botoes)
    {
        var painel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foreach (var botao in botoes)
            painel.Children.Add(botao);

        return new Border
        {
            Background = (Brush)FindResource("Fundo"),
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = painel,
        };
    }

    /// <summary>
    /// A highlighted button gets the primary style and a minimum width; a cancel button is pressed
    /// by Esc.
    /// </summary>
    protected Button Botao(string texto, bool destaque = false, bool cancelar = false)
    {
        var botao = new Button
        {
            Content = texto,
            IsCancel = cancelar,
            MinWidth = destaque ? 120 : 0,
            Margin = new Thickness(8, 0, 0, 0),
        };
        if (destaque)
            botao.Style = (Style)FindResource("BotaoPrimario");
        return botao;
    }

    /// <summary>
    /// Adds the title and optional subtitle to corpo, then returns the title block so the caller
    /// can adjust it.
    /// </summary>
    protected TextBlock Cabecalho(string titulo, string subtitulo, StackPanel corpo)
    {
        var cabecalho = new TextBlock
        {
            Text = titulo,
            Style = (Style)FindResource("Titulo"),
            FontSize = 20,
        };
        corpo.Children.Add(cabecalho);
        if (subtitulo != null)
        {
            corpo.Children.Add(new TextBlock
            {
                Text = subtitulo,
                Style = (Style)FindResource("Subtitulo"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 14),
            });
        }
        return cabecalho;
    }
}
