/*
 * Modal dialog that reads a badge code twice into masked fields and returns it only when both
 * readings match and meet the minimum length. Pedir blocks on ShowDialog and returns _codigo,
 * which only a successful Confirmar sets, so cancelling or closing returns null. Enter in the
 * first field moves focus to the second. Enter in the second field, or the save button, runs
 * Confirmar, and a failure shows the error and restarts the double read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrireFen.Desktop.Views;

/// <summary>Cadastro de crachá. Passe o crachá no leitor duas vezes
/// seguidas — a leitura do código vem no próprio campo, com Enter no final; a segunda confere.</summary>
public sealed class PdvCrachaWindow : PdvJanelaBase
{
    private readonly PasswordBox _c1;
    private readonly PasswordBox _c2;
    private readonly TextBlock _erro;
    /// <summary>
    /// Stays null until both readings are valid.
    /// </summary>
    private string? _codigo;

    /// <summary>Pede o crachá para <paramref name="nomeUsuario"/>. Devolve o código confirmado
    /// (<c>null</c> = cancelou).</summary>
    public static string? Pedir(string nomeUsuario)
    {
        var janela = new PdvCrachaWindow(nomeUsuario);
        janela.ShowDialog();
        return janela._codigo;
    }

    private PdvCrachaWindow(string nome) : base("Cadastrar crachá", 440)
    {
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        var conteudo = new StackPanel { Margin = new Thickness(24, 22, 24, 18) };
        Cabecalho("Cadastrar crachá", $"Passe o crachá de {nome} no leitor duas vezes (ou digite o código, mínimo 6 caracteres).",
            conteudo);

        conteudo.Children.Add(new TextBlock { Text = "CÓDIGO DO CRACHÁ", Style = (Style)FindResource("Rotulo") });
        _c1 = new PasswordBox { Style = (Style)FindResource("CampoSenha"), Margin = new Thickness(0, 0, 0, 12) };
        conteudo.Children.Add(_c1);

        conteudo.Children.Add(new TextBlock { Text = "CONFIRME (PASSE DE NOVO)", Style = (Style)FindResource("Rotulo") });
        _c2 = new PasswordBox { Style = (Style)FindResource("CampoSenha") };
        conteudo.Children.Add(_c2);

        _erro = new TextBlock
        {
            Foreground = (System.Windows.Media.Brush)FindResource("Perigo"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed,
        };
        conteudo.Children.Add(_erro);

        // A reader that ends its input with Enter moves straight to the confirmation field; the
        // key is marked handled so nothing else reacts to it.
        _c1.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _c2.Focus(); } };
        _c2.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Confirmar(); } };

        var confirmar = Botao("Salvar crachá", destaque: true);
        confirmar.Click += (_, _) => Confirmar();
        var corpo = new DockPanel();
        var rodape = Rodape(Botao("Cancelar", false, true), confirmar);
        DockPanel.SetDock(rodape, Dock.Bottom);
        corpo.Children.Add(rodape);
        corpo.Children.Add(conteudo);
        Content = corpo;

        // Focuses the first field on load so the first swipe lands there.
        Loaded += (_, _) => _c1.Focus();
    }

    private void Confirmar()
    {
        // Both readings are trimmed, so surrounding spaces neither cause a mismatch nor end up in
        // the saved code.
        var a = _c1.Password.Trim();
        var b = _c2.Password.Trim();
        string? erro = null;
        // Only the first reading is checked against CrachaMinimo; the second only has to equal it.
        // For example, "123456" followed by "123457" passes the length check but fails the match.
        if (a.Length < PrireFen.Dados.Servicos.UsuarioServico.CrachaMinimo)
            erro = "O código deve ter pelo menos 6 caracteres.";
        else if (a != b) erro = "As duas leituras não conferem. Passe o crachá de novo.";
        if (erro != null)
        {
            _erro.Text = erro; _erro.Visibility = Visibility.Visible;
            // Both fields are cleared on either error, so the user always passes the badge twice
            // again from the first field.
            _c1.Clear(); _c2.Clear(); _c1.Focus();
            return;
        }
        _codigo = a;
        Close();
    }
}
