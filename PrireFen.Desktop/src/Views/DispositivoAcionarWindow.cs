/*
 * Builds, in code, a modal dialog that lists the dispatch devices Hub reports as actionable and
 * fires one on demand. Abrir moves onto the UI thread, picks an owner and shows the window. On
 * Loaded, CarregarAsync fills the list with one button per device, or with a single notice. A
 * click runs AcionarAsync: it requires a reason, asks for supervisor permission, then calls
 * Hub.AcionarDetalhadoAsync with that reason, adding the supervisor's name when someone other than
 * the session user authorized. The _ocupado flag blocks new requests and closing while a call is
 * pending, and Mostrar reports each outcome in one shared result panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Desktop.Perifericos;
using PrireFen.Dominio;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Pedido de acionamento de um dispositivo de despacho (cancela, catraca, relé) direto no caixa. Entrada
/// avulsa (saída de caminhão, veículo de serviço, saída de funcionário) ou liberar quem está no caixa sem
/// comanda. Exige autorização de um supervisor; o motivo e quem liberou vão junto no pedido de acionamento.
/// </summary>
public class DispositivoAcionarWindow : Window
{
    // Motivos mais comuns. O combo é editável: o operador pode escolher da lista ou digitar outro texto.
    private static readonly string[] Motivos =
    {
        "Cliente pagou no caixa",
        "Comanda não lida pelo leitor (conferida no caixa)",
        "Veículo de serviço / fornecedor",
        "Saída de funcionário",
        "Emergência"
    };

    /// <summary>Há equipamentos acionáveis neste computador?</summary>
    public static bool Disponivel()
        => Hub.PodeAcionar() && Hub.ListarAcionaveis().Count > 0;

    /// <summary>Abre a janela dentro do dono fornecido (normalmente a janela ativa). Se o dono não estiver
    /// carregado, abre centralizada na tela.</summary>
    public static void Abrir(Window? dono = null)
    {
        // Without a running WPF application there is no dispatcher or window to attach to, so the
        // call silently does nothing.
        var app = Application.Current;
        if (app is null) return;

        // When called from a background thread, the method re-enters itself synchronously on the
        // UI thread, because a Window must be created and shown there.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => Abrir(dono));
            return;
        }

        // With no owner given, the active window is used, falling back to MainWindow; either may
        // still be null.
        dono ??= app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;

        var janela = new DispositivoAcionarWindow();
        // Owner is set only on a window that has already loaded; otherwise the dialog centers on
        // the screen instead of on an owner. The ReferenceEquals check keeps the new window from
        // owning itself.
        if (dono is not null && dono.IsLoaded && !ReferenceEquals(dono, janela))
            janela.Owner = dono;
        else
            janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // ShowDialog blocks until the window closes, so Abrir returns only after the operator is
        // done.
        janela.ShowDialog();
    }

    private readonly ComboBox _motivo;
    private readonly StackPanel _lista;
    private readonly Border _resultado;
    private readonly TextBlock _resultadoTexto;
    private readonly TextBlock _resultadoIcone;
    /// <summary>
    /// True while a supervisor-approved activation is in flight; the close button, the Closing
    /// handler and AcionarAsync all check it to prevent a second request or closing mid-call.
    /// </summary>
    private bool _ocupado;

    private DispositivoAcionarWindow()
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = "Cancelas e catracas";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var conteudo = new StackPanel { Margin = new Thickness(24, 22, 24, 14) };

        conteudo.Children.Add(new TextBlock { Text = "Abrir cancela / catraca", Style = (Style)FindResource("Titulo"), FontSize = 20 });
        conteudo.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Subtitulo"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 16),
            Text = "Equipamentos deste caixa. Cada abertura pede o motivo e a autorização de um supervisor "
                 + "(crachá ou senha) e fica registrada na auditoria."
        });

        conteudo.Children.Add(new TextBlock { Text = "MOTIVO *", Style = (Style)FindResource("Rotulo") });
        _motivo = new ComboBox { IsEditable = true, ItemsSource = Motivos, Margin = new Thickness(0, 0, 0, 16) };
        // Text search is off so that a typed free-form reason is not auto-completed into one of
        // the listed Motivos.
        _motivo.IsTextSearchEnabled = false;
        conteudo.Children.Add(_motivo);

        conteudo.Children.Add(new TextBlock { Text = "EQUIPAMENTOS", Style = (Style)FindResource("Rotulo") });
        _lista = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        conteudo.Children.Add(_lista);

        _resultadoIcone = new TextBlock
        {
            FontFamily = (FontFamily)FindResource("Icones"),
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 10, 0)
        };
        _resultadoTexto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var linha = new DockPanel();
        DockPanel.SetDock(_resultadoIcone, Dock.Left);
        linha.Children.Add(_resultadoIcone);
        linha.Children.Add(_resultadoTexto);
        // The result panel starts collapsed; the first Mostrar call makes it visible and it stays
        // visible from then on.
        _resultado = new Border
        {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 8, 0, 4), BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed, Child = linha
        };
        conteudo.Children.Add(_resultado);

        var fechar = new Button { Content = "Fechar (Esc)", IsCancel = true, MinWidth = 120 };
        // Esc also triggers this button through IsCancel, so both Esc and a click are ignored
        // while an activation is running.
        fechar.Click += (_, _) => { if (!_ocupado) Close(); };
        var rodape = new Border
        {
            Background = (Brush)FindResource("Fundo"),
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { fechar } }
        };

        var raiz = new DockPanel();
        DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(rodape);
        raiz.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = conteudo
        });
        Content = raiz;
        // Caps the height at the work area minus 40 px, never below 420 nor above 760; e.g. a 1040
        // px work area gives min(760, 1000) = 760, and a 400 px one gives 420.
        MaxHeight = Math.Min(760, Math.Max(420, SystemParameters.WorkArea.Height - 40));
        // Also blocks the other ways of closing, such as the title-bar button or Alt+F4, while
        // busy.
        Closing += (_, e) => { if (_ocupado) e.Cancel = true; };
        // Focus goes to the reason box only after the list has finished loading.
        Loaded += async (_, _) => { await CarregarAsync(); _motivo.Focus(); };
    }

    private async Task CarregarAsync()
    {
        _lista.Children.Clear();
        // The Hub queries run on a thread-pool thread to keep the dialog responsive; when the
        // module is off, the listing is skipped and an empty list stands in.
        var (liberado, acionaveis) = await Task.Run(() => Hub.PodeAcionar()
            ? (true, Hub.ListarAcionaveis())
            : (false, (IReadOnlyList<Dispositivo>)Array.Empty<Dispositivo>()));

        if (!liberado)
        {
            // Notices go into the device list area itself, so in this case no buttons exist and
            // nothing can be activated.
            Aviso("O módulo \"Dispositivos\" está desligado. Peça ao administrador para ligá-lo em Módulos, no computador.");

            return;
        }
        if (acionaveis.Count == 0)
        {
            Aviso("Nenhuma cancela, catraca ou relé com conexão para este computador. O administrador cadastra em Dispositivos (computador vazio = todos os caixas).");

            return;
        }
        foreach (var d in acionaveis)
            _lista.Children.Add(Botao(d));
    }

    private void Aviso(string texto)
    {
        _lista.Children.Add(new TextBlock
        {
            Text = texto,
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(0, 4, 0, 8),
            Foreground = (Brush)FindResource("TextoSuave")
        });
    }

    /// <summary>
    /// Maps the device type to the verb used on the button, in its tooltip and in messages; any
    /// type other than Cancela or Catraca gets the generic label.
    /// </summary>
    private static string Acao(Dispositivo d) => d.Tipo switch
    {
        TipoDispositivo.Cancela => "Abrir cancela",
        TipoDispositivo.Catraca => "Liberar catraca",
        _ => "Acionar"
    };

    /// <summary>
    /// Builds one full-width button: the action label is docked right, the icon glyph left, and the
    /// name and type name fill the middle, with long names trimmed by an ellipsis.
    /// </summary>
    private Button Botao(Dispositivo d)
    {
        var icone = d.Tipo switch
        {
            TipoDispositivo.Cancela => "\uE804",
            TipoDispositivo.Catraca => "\uE716",
            _ => "\uE945"
        };

        var linha = new DockPanel { LastChildFill = true };
        var acao = new TextBlock
        {
            Text = Acao(d),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        DockPanel.SetDock(acao, Dock.Right);
        var nome = new TextBlock
        {
            Text = icone,
            FontFamily = (FontFamily)FindResource("Icones"),
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        DockPanel.SetDock(nome, Dock.Left);

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock { Text = d.Nome, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        textos.Children.Add(new TextBlock { Text = TiposDispositivo.Nome(d.Tipo), FontSize = 12, Foreground = (Brush)FindResource("TextoSuave") });

        // The docked children are added before textos because LastChildFill gives the remaining
        // space to the final child.
        linha.Children.Add(acao);
        linha.Children.Add(nome);
        linha.Children.Add(textos);

        var botao = new Button
        {
            Content = linha,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 52,
            Margin = new Thickness(0, 0, 0, 8),
            Tag = d,
            ToolTip = Acao(d) + ": " + d.Nome
        };
        botao.Click += async (_, _) => await AcionarAsync(d);
        return botao;
    }

    private async Task AcionarAsync(Dispositivo d)
    {
        // Ignores clicks that arrive while a previous activation is still running.
        if (_ocupado) return;
        var motivo = (_motivo.Text ?? "").Trim();
        if (motivo.Length == 0)
        {
            Mostrar(false, "Informe o motivo da abertura (escolha da lista ou digite).");
            _motivo.Focus();

            return;
        }
        // Reasons longer than 200 characters are truncated, not rejected.
        if (motivo.Length > 200) motivo = motivo[..200];

        // O operador pede, o supervisor autoriza; cancelar a autorização aborta a abertura.
        var chave = new PermissaoChave("dispositivo.acionar");
        var desc = Acao(d) + " pelo caixa";
        var obs = d.Nome + " — motivo: " + motivo;
        // Returns the authorizing user's id, or null when authorization was not given; in the null
        // case nothing is sent to the device.
        var supervisor = Autorizacao.SolicitarPermissao(chave, desc, obs);
        if (supervisor is null)
        {
            // Null selects the neutral info style in Mostrar.
            Mostrar(null, "Abertura cancelada: sem autorização do supervisor.");
            return;
        }

        // The busy state starts only after authorization, just before the device call, and the
        // finally block always resets it.
        _ocupado = true;
        _lista.IsEnabled = _motivo.IsEnabled = false;
        Mostrar(null, $"Acionando \"{d.Nome}\"… aguarde a resposta do equipamento.");
        try
        {
            var usuario = Sessao.Usuario?.Id;
            var liberado = motivo;
            // The supervisor's name is appended only when the supervisor differs from the session
            // user, e.g. "Emergência · liberado por <name>". With no session user, any supervisor
            // counts as different.
            if (supervisor != usuario)
            {
                var nomeSup = await Task.Run(() => NomeUsuario(supervisor.Value));
                liberado = $"{motivo} · liberado por {nomeSup}";
            }
            // The combined text is sent as the reason, together with the session user id (possibly
            // null) and the "PDV" origin.
            var resultado = await Hub.AcionarDetalhadoAsync(d.Id, liberado, usuario, "PDV");
            Mostrar(resultado.Sucesso, resultado.Sucesso
                ? $"{Acao(d)} — \"{d.Nome}\": {resultado.Mensagem}"
                : $"\"{d.Nome}\" não respondeu: {resultado.Mensagem}");
        }
        catch (Exception ex)
        {
            // Shows the innermost exception's message rather than that of any wrapping exception.
            Mostrar(false, ex.GetBaseException().Message);
        }
        finally
        {
            _ocupado = false;
            _lista.IsEnabled = _motivo.IsEnabled = true;
        }
    }

    /// <summary>
    /// Falls back to "usuário #id" both when no user has that id and when the query throws, so a
    /// failed name lookup never stops the activation.
    /// </summary>
    private static string NomeUsuario(int id)
    {
        try
        {
            using var db = Banco.Criar();

            return db.Usuarios.Where(u => u.Id == id).Select(u => u.Nome).FirstOrDefault() ?? $"usuário #{id}";
        }
        catch
        {
            return $"usuário #{id}";
        }
    }

    /// <summary>
    /// A true ok uses the primary colours, false uses danger and null uses info; each choice names
    /// the resource keys for the background, the border and the shared text and icon brush.
    /// </summary>
    private void Mostrar(bool? ok, string texto)
    {
        _resultado.Visibility = Visibility.Visible;
        var (fundo, borda, cor, icone) = ok == true
            ? ("PrimariaSuave", "Primaria", "PrimariaEscura", "\uE73E")
            : ok == false
                ? ("PerigoSuave", "Perigo", "Perigo", "\uE783")
                : ("InfoSuave", "Info", "Info", "\uE946");
        _resultado.Background = (Brush)FindResource(fundo);
        _resultado.BorderBrush = (Brush)FindResource(borda);
        _resultadoTexto.Foreground = _resultadoIcone.Foreground = (Brush)FindResource(cor);
        _resultadoIcone.Text = icone;
        _resultadoTexto.Text = texto;
        // Scrolls the result into view when the content is taller than MaxHeight and the
        // ScrollViewer is scrolling.
        _resultado.BringIntoView();
    }
}
