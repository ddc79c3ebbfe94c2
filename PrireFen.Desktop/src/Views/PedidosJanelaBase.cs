/*
 * Provides a base for modal forms: a heading and message, a scrollable body, and a footer with
 * Cancel and confirm buttons. A subclass passes its texts and width to the constructor, fills
 * Corpo using Campo, Grupo and Lado, and implements Confirmar. The window grows with its content
 * up to a cap derived from the screen work area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Desktop.Infra;
namespace PrireFen.Desktop.Views;
/// <summary>
/// Janela modal padrão: cabeçalho, corpo rolável
/// e rodapé fixo com os botões. Quem herda implementa <see cref="Confirmar"/>,
/// chamada pelo botão de confirmar protegido por <see cref="Dialogo.Tentar"/>.
/// </summary>
public abstract class PedidosJanelaBase : Window
{
    protected readonly StackPanel Corpo = new() { Margin = new Thickness(24, 20, 24, 16) };
    protected readonly System.Windows.Controls.Button BotaoOk;

    protected abstract void Confirmar();

    protected PedidosJanelaBase(string titulo, string mensagem, double largura, string textoOk)
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = titulo;
        Width = largura;
        SizeToContent = SizeToContent.Height;
        // Keeps 40 px clear of the work area, but never below 480: a work area of 1040 gives 1000,
        // one of 500 gives 480.
        MaxHeight = Math.Max(480, SystemParameters.WorkArea.Height - 40);
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The title is repeated inside the body as a visible heading.
        Corpo.Children.Add(new TextBlock { Text = titulo, Style = (Style)FindResource("Titulo"), FontSize = 20 });
        Corpo.Children.Add(new TextBlock { Text = mensagem, Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 16) });

        // IsDefault lets Enter trigger Confirmar, through Dialogo.Tentar.
        BotaoOk = new System.Windows.Controls.Button { Content = textoOk, Style = (Style)FindResource("BotaoPrimario"), IsDefault = true, MinWidth = 130 };
        BotaoOk.Click += (_, _) => Dialogo.Tentar(Confirmar);
        // IsCancel lets Esc or a click close the dialog without calling Confirmar.
        var cancelar = new System.Windows.Controls.Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        var rodape = new Border
        {
            Background = (Brush)FindResource("Fundo"),
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Children = { cancelar, BotaoOk },
            },
        };
        var raiz = new DockPanel();
        // The footer is added first so that the ScrollViewer, the last child, fills the remaining
        // space and the footer stays visible.
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(rodape);
        // Rola por dentro só se o conteúdo passar da altura máxima da janela.
        raiz.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Corpo });
        Content = raiz;
    }

    // Pequenos construtores usados pelo Corpo (campos com o estilo do sistema).
    protected TextBlock Rotulo(string texto) =>
        new() { Text = texto, Style = (Style)FindResource("Rotulo") };

    /// <summary>
    /// The object cast lets the conditional mix the "CampoNumero" key with typeof(TextBox), the key
    /// of the implicit TextBox style.
    /// </summary>
    protected TextBox Campo(int max, bool numero = false) =>
        new() { MaxLength = max, Style = (Style)FindResource(numero ? (object)"CampoNumero" : typeof(TextBox)) };

    /// <summary>
    /// The bottom margin defaults to 12; callers pass a smaller value to tighten the spacing.
    /// </summary>
    protected StackPanel Grupo(string rotulo, FrameworkElement campo, double baixo = 12) =>
        new() { Margin = new Thickness(0, 0, 0, baixo), Children = { Rotulo(rotulo), campo } };

    /// <summary>Duas colunas lado a lado (ex.: taxa + troco).</summary>
    protected static Grid Lado(FrameworkElement a, FrameworkElement b, double proporcao = 1)
    {
        // The first column gets proporcao stars against 1 for the second, with a fixed 12 px gap
        // between them; proporcao 2 gives the first column two thirds.
        var grade = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(proporcao, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(12) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        // b goes to column 2, past the gap; a stays in column 0 by default.
        Grid.SetColumn(b, 2);
        grade.Children.Add(a);
        grade.Children.Add(b);
        return grade;
    }
}
