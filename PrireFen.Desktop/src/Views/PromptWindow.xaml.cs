/*
 * A modal dialog built in code that asks for a number, a text, or both, showing only the fields
 * whose labels are passed in. Pedir opens it over the main window and, after ShowDialog returns,
 * reads _resultado, which only Confirmar sets. Closing with Cancelar, Esc or the title bar leaves
 * the result null. Confirmar validates inside Dialogo.Tentar, and any exception thrown there skips
 * both the assignment and Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrireFen.Desktop.Views;

/// <summary>Caixa de diálogo reutilizável para um ou dois valores digitados.</summary>
public class PromptWindow : Window
{
    private readonly TextBox? _valor;
    private readonly TextBox? _texto;

    /// <summary>
    /// Outer null means cancelled. Inside, Valor is null when there is no number field, and Texto
    /// is null when it is left empty.
    /// </summary>
    private (decimal? Valor, string? Texto)? _resultado;

    /// <summary>Retorna null se o usuário cancelar.</summary>
    public static (decimal? Valor, string? Texto)? Pedir(
        string titulo, string mensagem, string? rotuloValor, string? rotuloTexto = null)
    {
        var janela = new PromptWindow(titulo, mensagem, rotuloValor, rotuloTexto)
        {
            Owner = Application.Current.MainWindow,
        };
        janela.ShowDialog();
        return janela._resultado;
    }

    private PromptWindow(string titulo, string mensagem, string? rotuloValor, string? rotuloTexto)
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = titulo;
        Width = 440;
        // Only the width is fixed; the height follows whichever optional fields were added.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var conteudo = new StackPanel { Margin = new Thickness(24, 22, 24, 18) };
        conteudo.Children.Add(new TextBlock { Text = titulo, Style = (Style)FindResource("Titulo"), FontSize = 20 });
        conteudo.Children.Add(new TextBlock
        {
            Text = mensagem, Style = (Style)FindResource("Subtitulo"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 18),
        });
        if (rotuloValor is not null)
        {
            conteudo.Children.Add(new TextBlock { Text = rotuloValor, Style = (Style)FindResource("Rotulo") });
            _valor = new TextBox
            {
                Style = (Style)FindResource("CampoNumero"),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12),
            };
            conteudo.Children.Add(_valor);
        }
        if (rotuloTexto is not null)
        {
            conteudo.Children.Add(new TextBlock { Text = rotuloTexto, Style = (Style)FindResource("Rotulo") });
            _texto = new TextBox { MaxLength = 300, Margin = new Thickness(0, 0, 0, 12) };
            conteudo.Children.Add(_texto);
        }

        // IsDefault makes Enter run Confirmar, and IsCancel on the other button closes on Esc
        // without a result.
        var confirmar = new Button { Content = "Confirmar", Style = (Style)FindResource("BotaoPrimario"), IsDefault = true, MinWidth = 120 };
        confirmar.Click += (_, _) => Confirmar();

        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };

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
                Children = { cancelar, confirmar },
            },
        };

        var raiz = new DockPanel();
        // The footer is added first and docked at the bottom, so the content, added last, fills
        // the space above it.
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(rodape);
        raiz.Children.Add(conteudo);
        Content = raiz;

        // Focus goes to the number field when present, otherwise to the text field.
        Loaded += (_, _) => (_valor ?? (Control?)_texto)?.Focus();
    }

    private void Confirmar()
    {
        Dialogo.Tentar(() =>
        {
            decimal? valor = null;
            if (_valor is not null)
            {
                // Numero.Ler reads blank text as zero, so a blank value is rejected here first.
                // Both "3.5" and "3,5" give 3.5.
                if (string.IsNullOrWhiteSpace(_valor.Text))
                    throw new Dominio.RegraNegocioException("Informe o valor.");
                valor = Numero.Ler(_valor.Text, "Valor");
            }
            string? texto = _texto?.Text.Trim();
            // Text is required only when it is the sole field; next to a number it is optional.
            if (_texto is not null && _valor is null && string.IsNullOrEmpty(texto))
                throw new Dominio.RegraNegocioException("Preencha o campo.");

            // Trimmed empty text is returned as null.
            _resultado = (valor, string.IsNullOrEmpty(texto) ? null : texto);
            Close();
        });
    }
}
