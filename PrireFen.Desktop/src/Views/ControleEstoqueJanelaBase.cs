/*
 * Base class for the small stock-control dialogs, built entirely in code. The constructor builds a
 * scrolling body for the title, the optional message and the fields, plus a footer of
 * right-aligned buttons, and makes Escape close the window. Subclasses call Campo, Linha and
 * CampoQtd to fill the body and Botao to fill the footer, in the order they want them shown.
 * LerProduto is a shared helper that turns typed text into a single product, asking the operator
 * to pick one when several match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Infraestrutura das janelinhas da área de controle de estoque: título, corpo, rodapé e atalhos.</summary>
public abstract class ControleEstoqueJanelaBase : Window
{
    protected readonly StackPanel Corpo;
    protected readonly StackPanel Botoes;

    protected ControleEstoqueJanelaBase(string titulo, string mensagem, double largura)
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (System.Windows.Media.Brush)FindResource("Cartao");
        Title = titulo;
        Width = largura;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The owner is whichever application window is active, falling back to the main window, so
        // CenterOwner centres the dialog over what the operator is looking at.
        Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

        Corpo = new StackPanel { Margin = new Thickness(24, 22, 24, 12) };
        Corpo.Children.Add(new TextBlock { Text = titulo, Style = (Style)FindResource("Titulo"), FontSize = 20 });
        // Without a message, a 14-pixel spacer keeps the same gap between the title and the first
        // field.
        if (!string.IsNullOrEmpty(mensagem))
            Corpo.Children.Add(new TextBlock
            {
                Text = mensagem, Style = (Style)FindResource("Subtitulo"),
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, 4, 0, 14)
            });
        else
            Corpo.Children.Add(new Border { Height = 14 });

        Botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var rodape = new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("Fundo"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("Borda"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = Botoes
        };
        // The footer is docked to the bottom and added before the scroll viewer. The scroll
        // viewer, as the last child, fills the remaining space, so the buttons stay visible when
        // the body is capped at 640 pixels and scrolls.
        DockPanel.SetDock(rodape, Dock.Bottom);

        var raiz = new DockPanel();
        raiz.Children.Add(rodape);
        raiz.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 640, Content = Corpo });
        Content = raiz;

        // Escape closes the window from any focused control, whether or not a Cancel button
        // exists.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
    }

    protected TextBlock Rotulo(string texto) =>
        new() { Text = texto, Style = (Style)FindResource("Rotulo") };

    /// <summary>
    /// Wraps the control in a block with its label, appends the block to destino or to Corpo by
    /// default, and returns the same control so the caller can keep it in a field.
    /// </summary>
    protected T Campo<T>(string rotulo, T controle, Panel? destino = null, double margemBaixo = 12) where T : FrameworkElement
    {
        var bloco = new StackPanel { Margin = new Thickness(0, 0, 0, margemBaixo) };
        bloco.Children.Add(Rotulo(rotulo));
        bloco.Children.Add(controle);
        (destino ?? Corpo).Children.Add(bloco);
        return controle;
    }

    /// <summary>
    /// Creates two equal columns separated by a 12-pixel gutter and returns their panels, which can
    /// be passed to Campo as destino to place two fields side by side.
    /// </summary>
    protected (StackPanel Esq, StackPanel Dir) Linha()
    {
        var grade = new Grid();
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        var esq = new StackPanel();
        var dir = new StackPanel();
        // Column 1 is the gutter, so the right panel goes in column 2. The left panel stays in the
        // default column 0.
        Grid.SetColumn(dir, 2);
        grade.Children.Add(esq);
        grade.Children.Add(dir);
        Corpo.Children.Add(grade);
        return (esq, dir);
    }

    protected Button Botao(string texto, Action acao, bool primario = false, bool padrao = false, bool cancelar = false)
    {
        var b = new Button
        {
            Content = texto, IsDefault = padrao, IsCancel = cancelar, MinWidth = 110,
            Margin = new Thickness(8, 0, 0, 0)
        };
        if (primario) b.Style = (Style)FindResource("BotaoPrimario");
        b.Click += (_, _) => acao();
        // Buttons are appended left to right in call order, so the last one added sits at the far
        // right.
        Botoes.Children.Add(b);
        return b;
    }

    protected static Produto? LerProduto(string texto)
    {
        // Blank text returns null without running a search.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        IReadOnlyList<Produto> lista = Array.Empty<Produto>();

        bool ok = Dialogo.Tentar(() => lista = LocalizadorProduto.Localizar(texto, UsoLeitura.Estoque, 50).Lista);
        if (!ok) return null;
        if (lista.Count == 0)
            Dialogo.Info("Nenhum produto encontrado.");
        // No match gives null after the notice. Exactly one match is returned directly. With two
        // or more of the at most 50 results, the operator picks one in SelectionarProdutoWindow.
        return lista.Count switch
        {
            0 => null,
            1 => lista[0],
            _ => SelecionarProdutoWindow.Escolher(lista.ToList())
        };
    }

    protected TextBox CampoQtd(string? inicial = null) => new()
    {
        Style = (Style)FindResource("CampoNumero"),
        Text = inicial ?? "",
        FontSize = 16,
        FontWeight = System.Windows.FontWeights.SemiBold
    };
}
