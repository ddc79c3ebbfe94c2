/*
 * Modal dialog, built entirely in code, that shows a device's new token once, with the POST
 * address for its events and a ready-to-paste curl command. Mostrar creates the window with the
 * main window as owner and waits until it closes. The private constructor asks UrlEvento for the
 * URL and an explanatory note. It then stacks labels, read-only text boxes and copy buttons
 * through two local helpers that all add to the same panel. UrlEvento prefers the local mobile
 * server's first address, then a configured computer, then a generic placeholder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Desktop.Servidor;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Exibe o token recém-gerado uma vez, com o endereço e um exemplo de chamada. Não há como
/// recuperar o token depois (o sistema guarda apenas uma versão irreversível) — por isso a ênfase em copiar.</summary>
public class DispositivoTokenWindow : Window
{
    public static void Mostrar(Dispositivo d, string token)
    {
        // Owner has to be set before ShowDialog so that CenterOwner can place the window over the
        // main window.
        var w = new DispositivoTokenWindow(d, token) { Owner = Application.Current.MainWindow };
        w.ShowDialog();
    }

    /// <summary>URL de POST do evento e onde ela deve ser chamada. O acionamento passa pelo
    /// servidor HTTP do PrireFen (/api/dispositivos).</summary>
    public static (string Url, string Nota) UrlEvento(int id)
    {
        // For id 7 this gives "/api/dispositivos/7/evento", which is appended to whichever host is
        // chosen below.
        var caminho = $"/api/dispositivos/{id}/evento";

        // Caso normal: o servidor mobile desta janela está ligado e tem os próprios endereços —
        // o dispositivo chama exatamente essas URLs.
        if (ServidorMobile.Ativo)
        {
            var enderecos = ServidorMobile.Enderecos();
            // A null or empty address list does not return here; it falls through to the
            // configuration check.
            if (enderecos != null && enderecos.Count > 0)
                return (enderecos[0] + caminho,
                    "O servidor está ligado neste computador. Use um IP fixo (reserva no roteador) para não mudar.");
        }

        // Servidor em outro computador da rede: vale quando a configuração indica esse computador.
        try
        {
            // Any exception while reading configuration is swallowed by the empty catch, which
            // leads to the generic placeholder.
            var cfg = new ConfiguracaoServico();
            var ip = cfg.Obter("mobile.computador");
            var porta = cfg.PortaMobile();
            // The configured computer goes only inside the angle-bracket text, so the user still
            // has to put in the real IP; only the port is filled in.
            if (!string.IsNullOrWhiteSpace(ip))
                return ($"http://<IP do computador {ip}>:{porta}{caminho}",
                    "O servidor da loja roda no computador " + ip + " (tela Acesso mobile).");
        }
        catch { }

        // Last resort: host and port are both placeholders, and the note tells the user to turn on
        // mobile access.
        return ("http://<IP do servidor>:<porta>" + caminho,
            "Ligue o Acesso mobile em um computador da loja: é ele que recebe os eventos dos dispositivos.");
    }

    private DispositivoTokenWindow(Dispositivo d, string token)
    {
        // FindResource throws if a key is missing, so every resource key used here must exist in
        // the application resources.
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = "Token do dispositivo";
        Width = 640;
        // Width is fixed and height follows the content, so the window grows with the wrapped text
        // and note.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var (url, nota) = UrlEvento(d.Id);
        // The {{ }} produce literal braces and the \\\" produce \" in the text, so the body
        // reaches curl as -d "{\"tipo\":\"laco\",\"valor\":\"ocupado\"}" inside double quotes.
        var exemplo = $"curl -X POST \"{url}\" -H \"X-Token: {token}\" -H \"Content-Type: application/json\" " +
                      $"-d \"{{\\\"tipo\\\":\\\"laco\\\",\\\"valor\\\":\\\"ocupado\\\"}}\"";
        // WPF treats the comma-separated list as a fallback chain and uses the second family if
        // the first is not installed.
        var mono = new FontFamily("Cascadia Mono, Consolas");

        var corpo = new StackPanel { Margin = new Thickness(24, 22, 24, 18) };

        corpo.Children.Add(new TextBlock { Text = "Token de \"" + d.Nome + "\"", Style = (Style)FindResource("Titulo"), FontSize = 20 });

        // Faixa de aviso: o token é mostrado uma única vez.
        corpo.Children.Add(new Border
        {
            Background = (Brush)FindResource("AlertaSuave"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 10, 0, 16),
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Alerta"),
                FontSize = 12.5,
                Text = "Copie agora: o token aparece só esta vez (o sistema guarda apenas uma versão irreversível). Se perder, gere outro — o anterior deixa de funcionar."
            }
        });

        // The token box is kept in a variable so the Loaded handler can focus and select it.
        var tbToken = campo("TOKEN (CABEÇALHO X-Token)", token);
        tbToken.FontSize = 14;
        tbToken.FontWeight = FontWeights.SemiBold;
        botaoCopiar(token, "Copiar token");
        campo("URL (MÉTODO POST)", url);
        corpo.Children.Add(new TextBlock { Text = nota, Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
        // A height of 74 gives the long command a fixed, top-aligned box; the other fields keep
        // their automatic height.
        campo("EXEMPLO (PROMPT DE COMANDO / CURL)", exemplo, 74);
        botaoCopiar(exemplo, "Copiar exemplo");
        corpo.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Subtitulo"),
            TextWrapping = TextWrapping.Wrap,
            Text = "Corpo JSON opcional: {\"tipo\": \"...\", \"valor\": \"...\"} (até 2 KB). O servidor só aceita chamadas da rede local e limita a frequência por IP; tokens errados repetidos bloqueiam o IP por alguns minutos."
        });

        var rodape = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // With both IsDefault and IsCancel set, Enter and Esc both trigger this button and close
        // the window.
        var ok = new Button { Content = "Já copiei", Style = (Style)FindResource("BotaoPrimario"), IsDefault = true, IsCancel = true, MinWidth = 120 };
        ok.Click += (_, _) => Close();
        rodape.Children.Add(ok);
        var barra = new Border
        {
            Background = (Brush)FindResource("Fundo"), BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(24, 14, 24, 14),
            Child = rodape
        };

        var raiz = new DockPanel();
        // The bar is added first and docked at the bottom, so the ScrollViewer, as the last child,
        // fills the remaining space.
        DockPanel.SetDock(barra, Dock.Bottom);
        raiz.Children.Add(barra);
        raiz.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = corpo });
        Content = raiz;

        // Selection waits for Loaded because the box cannot take focus earlier; Ctrl+C then copies
        // the token right away.
        Loaded += (_, _) => { tbToken.Focus(); tbToken.SelectAll(); };

        // Local helpers that capture corpo and mono; the order of calls sets the order of elements
        // on screen.
        TextBox campo(string rotulo, string valor, double altura = 0)
        {
            corpo.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("Rotulo") });
            var tb = new TextBox { Text = valor, IsReadOnly = true, FontFamily = mono, FontSize = 12.5, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap };
            if (altura > 0) { tb.Height = altura; tb.VerticalContentAlignment = VerticalAlignment.Top; }
            corpo.Children.Add(tb);
            return tb;
        }
        void botaoCopiar(string texto, string rotulo)
        {
            var b = new Button
            {
                Content = rotulo,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 30,
                Margin = new Thickness(0, 2, 0, 14)
            };
            b.Click += (_, _) =>
            {
                // Clipboard.SetText can throw if another process holds the clipboard; the label
                // changes to "Copiado" only when the copy works.
                try { Clipboard.SetText(texto); b.Content = "✓ Copiado"; }
                catch { Dialogo.Info("Não foi possível usar a área de transferência. Selecione o texto e copie com Ctrl+C."); }
            };
            corpo.Children.Add(b);
        }
    }
}
