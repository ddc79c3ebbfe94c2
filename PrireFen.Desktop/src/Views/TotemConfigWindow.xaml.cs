/*
 * Shows the self-service kiosk setup as a dialog from the point of sale and, if the operator
 * starts the kiosk, returns the state it should open with. On Loaded, CarregarAsync fetches the
 * menu, preferences, company name and today's summary on a background thread, then fills the
 * screen. Administrators can save the preferences or edit the menu, which reloads everything.
 * Iniciar_Click reads fresh state, may offer to save unsaved preferences, stores it in _resultado
 * and closes. Preparar then returns it. The _ocupado flag keeps clicks from overlapping a load or
 * a start.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Configuração do autoatendimento, aberta pelo atalho "Totem" do PDV.
/// O administrador escolhe os produtos do cardápio e as preferências do telão;
/// o operador do PDV abre o totem em tela cheia.
/// </summary>
public partial class TotemConfigWindow : Window
{
    /// <summary>
    /// Used inside Task.Run by the load, save and start paths, not only on the UI thread.
    /// </summary>
    private readonly TotemServico _servico = new();
    /// <summary>
    /// Last state read by CarregarAsync. Salvar_Click swaps in the saved config, and
    /// Iniciar_Click's finally uses its menu count to re-enable the start button. Null until a load
    /// succeeds.
    /// </summary>
    private TotemPreparo? _carregado;
    /// <summary>
    /// Set only by Iniciar_Click right before Close. Stays null when the window is closed any other
    /// way, so Preparar returns null.
    /// </summary>
    private TotemPreparo? _resultado;
    /// <summary>
    /// True while loading or starting. The click handlers return early so a second click cannot run
    /// alongside.
    /// </summary>
    private bool _ocupado;

    public TotemConfigWindow()
    {
        InitializeComponent();

        // Cabe na tela com a barra de tarefas (pequenas/notebooks antigos).
        MaxHeight = Math.Min(960, Math.Max(480, SystemParameters.WorkArea.Height - 40));

        // Read here only for the notice and tooltip. The buttons themselves are enabled per role
        // later, in CarregarAsync.
        bool admin = Sessao.EhAdministrador;
        AvisoSomenteAdmin.Visibility = admin ? Visibility.Collapsed : Visibility.Visible;
        BotaoCardapio.ToolTip = admin ? "Escolher os produtos que aparecem no totem" : "Somente administradores";

        AtualizarImpressao();
        // Loading waits for Loaded so the controls and resources exist. CarregarAsync catches its
        // own exceptions, so the async lambda does not surface them.
        Loaded += async (_, _) => await CarregarAsync();

        // Ctrl+Enter abre o totem (atalho de operador experiente).
        PreviewKeyDown += (_, e) =>
        {
            // Checking IsEnabled makes the shortcut obey the same rule as the button: off while
            // loading or when the menu is empty.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && BotaoIniciar.IsEnabled)
            {
                // Marks the key as handled so the focused control does not also process Enter.
                e.Handled = true;
                Iniciar_Click(this, e);
            }
        };
    }

    // -----------------------------------------------------------------
    // Preparo do totem a partir do PDV
    // -----------------------------------------------------------------
    /// <summary>
    /// Mostra a configuração como diálogo do PDV.
    /// Devolve o estado a abrir o totem (cardápio congelado + configuração exibida)
    /// ou null se o operador fechou. Toda consulta ao banco roda em segundo plano.
    /// </summary>
    public static TotemPreparo? Preparar(Window? dono)
    {
        var janela = new TotemConfigWindow();
        // A dialog owned by a window that is not loaded would fail, so it is centred on the screen
        // instead.
        if (dono != null && dono.IsLoaded) janela.Owner = dono;
        else janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Blocks until the window closes, so _resultado is final when it is read.
        janela.ShowDialog();
        return janela._resultado;
    }

    /// <summary>Estado atual gravado no banco.</summary>
    public static TotemPreparo CarregarPreparo()
    {
        // Static and free of window controls, which lets CarregarAsync and Iniciar_Click run it
        // inside Task.Run.
        var servico = new TotemServico();
        var nome = new ConfiguracaoServico().Obter("empresa.nome");
        // A blank or whitespace company name falls back to a fixed default name.
        return new TotemPreparo(servico.Cardapio(), servico.ObterConfig(),
            string.IsNullOrWhiteSpace(nome) ? "Obveria Commerce" : nome);
    }

    // -----------------------------------------------------------------
    // Dados do cabeçalho
    // -----------------------------------------------------------------
    private void AtualizarImpressao()
    {
        // Runs once, from the constructor. The header is not refreshed if the local print setting
        // changes while the window is open.
        if (TotemImpressao.Configurada)
        {
            StatusImpressao.Text = "Ligada";
            StatusImpressao.Foreground = (System.Windows.Media.Brush)FindResource("Primaria");
            StatusImpressaoDet.Text = "Imprime o comprovante com a senha em: " + TotemImpressao.NomeImpressora + ".";
        }
        else
        {
            StatusImpressao.Text = "Desligada";
            StatusImpressao.Foreground = (System.Windows.Media.Brush)FindResource("TextoSuave");
            StatusImpressaoDet.Text = "A senha aparece só na tela. Para imprimir, ligue a impressão do cupom em Configurações neste computador.";
        }
    }

    /// <summary>
    /// Disables every action first. On success it re-enables them by role and menu size. On failure
    /// they stay disabled and only the error text appears.
    /// </summary>
    private async Task CarregarAsync()
    {
        _ocupado = true;
        BotaoIniciar.IsEnabled = false;
        BotaoCardapio.IsEnabled = false;
        PainelPreferencias.IsEnabled = false;
        ErroCarga.Visibility = Visibility.Collapsed;
        StatusCardapio.Text = "Carregando…";
        StatusPedidos.Text = "Carregando…";

        try
        {
            // Both queries share one background hop and return a named tuple to the UI thread.
            var dados = await Task.Run(() =>
            {
                return (preparo: CarregarPreparo(), resumo: _servico.ResumoHoje());
            });

            // Kept for Salvar_Click and for Iniciar_Click's finally.
            _carregado = dados.preparo;
            var preparo = dados.preparo;
            var resumo = dados.resumo;

            int n = preparo.Cardapio.Count;
            // For example, 0 gives "Vazio", 1 gives "1 produto" and 3 gives "3 produtos"; an empty
            // menu also switches to the alert colour.
            StatusCardapio.Text = n == 0 ? "Vazio" : n == 1 ? "1 produto" : $"{n} produtos";
            StatusCardapio.Foreground = (System.Windows.Media.Brush)FindResource(n == 0 ? "Alerta" : "Texto");
            // Counts distinct categories. Items in categories A, A and B give 2.
            int categorias = preparo.Cardapio.Select(i => i.Categoria).Distinct().Count();
            StatusCardapioDet.Text = n == 0
                ? "Marque os produtos em Configurar cardápio."
                : $"em {categorias} categoria(s)";

            StatusPedidos.Text = resumo.Pedidos == 1 ? "1 pedido" : $"{resumo.Pedidos} pedidos";
            StatusPedidosDet.Text = resumo.Pedidos == 0
                ? "Nenhum pedido hoje."
                : "R$ " + Numero.Moeda(resumo.Total) + " · última senha " + TotemServico.FormatarSenha(resumo.UltimaSenha);

            AvisoVazio.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;

            // A null welcome message shows as an empty box.
            Mensagem.Text = preparo.Config.MensagemBoasVindas ?? "";
            PedirNome.IsChecked = preparo.Config.PedirNome;
            PerguntarLocal.IsChecked = preparo.Config.PerguntarLocal;

            bool admin = Sessao.EhAdministrador;
            PainelPreferencias.IsEnabled = admin;
            BotaoCardapio.IsEnabled = admin;
            // Starting needs at least one menu item, whatever the role.
            BotaoIniciar.IsEnabled = n > 0;
            BotaoIniciar.ToolTip = n > 0 ? "Abre o totem em tela cheia (Ctrl+Enter)" : "Configure o cardápio antes de iniciar";
        }
        catch (Exception ex)
        {
            // The buttons stay disabled from the start of the method, so the user can only close
            // and reopen.
            StatusCardapio.Text = "—";
            StatusPedidos.Text = "—";
            ErroCarga.Text = "Não foi possível carregar os dados do totem: "
                + ex.GetBaseException().Message + " Feche e tente de novo.";
            ErroCarga.Visibility = Visibility.Visible;
        }
        finally
        {
            // Cleared even after a failure so the handlers stop ignoring clicks.
            _ocupado = false;
        }
    }

    // -----------------------------------------------------------------
    // Ações
    // -----------------------------------------------------------------
    private async void Salvar_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a load or start is in progress.
        if (_ocupado) return;

        // An unchecked or indeterminate checkbox counts as false.
        var cfg = new ConfigTotem(
            Mensagem.Text,
            PedirNome.IsChecked == true,
            PerguntarLocal.IsChecked == true);

        // Read on the UI thread before switching to the background task.
        int usuario = Sessao.UsuarioId;
        BotaoSalvar.IsEnabled = false;
        try
        {
            // Re-reading after the save keeps _carregado on what the database returns rather than
            // on the screen values.
            var lido = await Task.Run(() =>
            {
                _servico.SalvarConfig(cfg, usuario);
                return _servico.ObterConfig();
            });
            // The record copy replaces only Config. This is skipped when no load has succeeded.
            if (_carregado != null)
                _carregado = _carregado with { Config = lido };
            Dialogo.Info("Preferências do totem salvas.");
        }
        catch (Exception ex) { Dialogo.Erro(ex); }
        finally { BotaoSalvar.IsEnabled = true; }
    }

    private async void Cardapio_Click(object sender, RoutedEventArgs e)
    {
        if (_ocupado) return;
        // Checked here as well as through IsEnabled, so a non-admin never reaches the menu editor.
        if (!Sessao.EhAdministrador)
        {
            Dialogo.Info("Somente administradores podem configurar o cardápio do totem.");
            return;
        }
        // Reloads only when the editor reports a change.
        if (TotemCardapioWindow.Editar(this, Sessao.UsuarioId))
            await CarregarAsync();
    }

    private async void Iniciar_Click(object sender, RoutedEventArgs e)
    {
        // Claims _ocupado and disables the button before any await so Ctrl+Enter cannot start
        // twice.
        if (_ocupado) return;
        _ocupado = true;
        BotaoIniciar.IsEnabled = false;

        try
        {
            // Estado mais recente (ex.: o cardápio foi salvo agora há pouco).
            var preparo = await Task.Run(CarregarPreparo);

            // An empty menu shows a notice and reloads, so the header shows "Vazio" and the start
            // button stays off.
            if (preparo.Cardapio.Count == 0)
            {
                Dialogo.Info("O cardápio do totem está vazio. Use \"Configurar cardápio\" para escolher os produtos.");
                _ocupado = false;
                await CarregarAsync();
                return;
            }

            // Se as preferências foram alteradas e ainda não gravadas, pergunta
            // se quer salvar antes de abrir.
            var cfgTela = new ConfigTotem(
                Mensagem.Text,
                PedirNome.IsChecked == true,
                PerguntarLocal.IsChecked == true);

            // Only administrators are asked, since the preference panel is disabled for others.
            // The dialog appears only when the screen differs from the stored config. If they
            // decline, the kiosk opens with the stored config, not the screen values.
            if (Sessao.EhAdministrador && !MesmaConfig(cfgTela, preparo.Config)
                && Dialogo.Confirmar("As preferências foram alteradas e não foram salvas. Salvar antes de iniciar?"))
            {
                int usuario = Sessao.UsuarioId;
                var lido = await Task.Run(() =>
                {
                    _servico.SalvarConfig(cfgTela, usuario);
                    return _servico.ObterConfig();
                });
                // Keeps the menu just loaded and takes the config read back after saving.
                preparo = preparo with { Config = lido };
            }

            // Set before Close so Preparar sees it once ShowDialog returns.
            _resultado = preparo;
            Close();
        }
        catch (Exception ex)
        {
            // On error the window stays open and _resultado stays null.
            Dialogo.Erro(ex);
        }
        finally
        {
            _ocupado = false;
            // After Close the button is left alone. Otherwise a null _carregado makes the lifted
            // comparison false, which keeps the button disabled.
            if (IsLoaded) BotaoIniciar.IsEnabled = _carregado?.Cardapio.Count > 0;
        }
    }

    /// <summary>
    /// Blank or null messages count as equal, and the others are compared after trimming. So null
    /// equals "" and "  Oi " equals "Oi". The two flags must match exactly.
    /// </summary>
    private static bool MesmaConfig(ConfigTotem a, ConfigTotem b)
        => (string.IsNullOrWhiteSpace(a.MensagemBoasVindas) ? null : a.MensagemBoasVindas!.Trim())
            == (string.IsNullOrWhiteSpace(b.MensagemBoasVindas) ? null : b.MensagemBoasVindas!.Trim())
           && a.PedirNome == b.PedirNome
           && a.PerguntarLocal == b.PerguntarLocal;
}
