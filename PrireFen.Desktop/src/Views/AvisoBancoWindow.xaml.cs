namespace PrireFen.Desktop.Views;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dados;
using Dominio;

/// <summary>
/// Janela única, aberta automaticamente quando o banco fica indisponível: uma só instância,
/// que se atualiza a cada mudança de estado e fecha sozinha na volta do banco.
///
/// Com o totem aberto, é apenas um aviso em cima do autoatendimento; a equipe pode
/// liberá-lo com o login do administrador. Sem totem (caixa), mostra o texto do vigia e
/// permite fechar o aplicativo; quando é preciso atualizar, oferece instalar a nova versão.
/// </summary>
public partial class AvisoBancoWindow : Window
{
    /// <summary>Falhas de login seguidas antes de bloquear o acesso da equipe por um minuto.</summary>
    private const int TentativasEquipe = 5;

    /// <summary>
    /// Static, so at most one notice exists; the failure count and lockout below are also static
    /// and survive closing and reopening the window.
    /// </summary>
    private static AvisoBancoWindow? _aberta;
    private static int _falhasEquipe;
    private static DateTime _bloqueadoAte;

    /// <summary>Indica se há um totem de autoatendimento visível.</summary>
    internal static Func<bool> EmTotem { get; set; } = () => Application.Current.Windows
        .OfType<TotemWindow>().Any(w => w.IsVisible);

    /// <summary>
    /// A RegraNegocioException counts as a rejected login; any other exception is shown as a
    /// connection failure and does not count toward the lockout.
    /// </summary>
    internal static Func<string, string, int> Autenticar { get; set; } = ManutencaoBanco.AutenticarAdministrador;

    public static void Acompanhar()
    {
        var tela = Application.Current.Dispatcher;
        // BeginInvoke runs Aplicar on the UI thread and does not make the raising thread wait for
        // the modal ShowDialog that Aplicar may start.
        VigiaBanco.EstadoMudou += (_, _) => tela.BeginInvoke((Action)Aplicar);
    }

    /// <summary>
    /// Idempotente por estado: chegando Normal, fecha; nos demais estados, abre
    /// (ou reaproveita a janela já aberta).
    /// </summary>
    internal static void Aplicar()
    {
        var estado = VigiaBanco.Estado;
        var texto = VigiaBanco.Texto;

        if (estado == EstadoBanco.Normal)
        {
            if (_aberta is { } w)
            {
                w._podeFechar = true; // libera o fechamento bloqueado no Closing
                w.Close();
            }
            return;
        }

        if (_aberta is { } aberta)
            aberta.Preencher(estado, texto);
        else
        {
            _aberta = new AvisoBancoWindow();
            _aberta.Preencher(estado, texto);
            // ShowDialog blocks until the window closes. Later state changes arrive through its
            // dispatcher loop while _aberta is set, so they refresh this window instead of opening
            // another.
            _aberta.ShowDialog();
        }
    }

    private readonly List<DateTime> _toques = [];

    private AvisoBancoWindow()
    {
        InitializeComponent();
        // Cancels every close, including the title bar button and Alt+F4, until _podeFechar is
        // set.
        Closing += (_, e) => e.Cancel = !_podeFechar;
        // Clearing the reference lets the next unavailable state open a new window.
        Closed += (_, _) => _aberta = null;
        TecladoEquipe.Confirmado += () =>
        {
            // Confirming on the login field with an empty password moves focus to the password
            // field instead of submitting.
            if (TecladoEquipe.Alvo == EquipeLogin && EquipeSenha.Password.Length == 0)
                EquipeSenha.Focus();
            else
                Entrar_Click(this, new());
        };
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Shift+F12 opens the staff panel, the same as five taps on the title.
            if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                PedirEquipe();
            }
            else if (e.Key == Key.Enter && EquipeSenha.IsKeyboardFocused)
            {
                e.Handled = true;
                Entrar_Click(this, e);
            }
        };
    }
    private bool _podeFechar;
    private bool _liberado;

    private async void Preencher(EstadoBanco estado, string texto)
    {
        var ficar = estado == EstadoBanco.ProgramaAntigo;
        // After a staff login, the caixa text and close button are shown even with a totem on
        // screen.
        var emTotem = EmTotem() && !_liberado;
        Title = TextoTitulo.Text = emTotem ? "Autoatendimento em pausa"
            : ficar ? "Este programa precisa ser atualizado"
            : "Aguarde: atualizando o banco de dados";
        TextoMensagem.Text = !emTotem ? texto : ficar
            ? "Por favor, faça o seu pedido no balcão ou no caixa."
            : "Voltamos em alguns minutos. Se preferir, faça o seu pedido no balcão ou no caixa.";
        Barra.Visibility = ficar ? Visibility.Collapsed : Visibility.Visible;
        BotaoFechar.Visibility = emTotem ? Visibility.Collapsed : Visibility.Visible;
        if (emTotem) BotaoAtualizar.Visibility = Visibility.Collapsed;
        AjustarAltura();
        // The update offer appears only in ProgramaAntigo and only outside totem mode.
        if (!ficar || emTotem) return;

        // Oferece instalar a nova versão na hora, quando houver.
        var nova = await Atualizador.VerificarAsync();
        // Rechecks state after the await, because the window may have started closing or switched
        // to totem mode during the check.
        if (nova == null || _podeFechar || BotaoFechar.Visibility != Visibility.Visible) return;
        BotaoAtualizar.Content = $"Instalar a versão {nova}";
        BotaoAtualizar.Visibility = Visibility.Visible;
    }

    private void Titulo_Toque(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var agora = DateTime.UtcNow;
        // Keeps only taps from the last 3 seconds, so five taps within 3 s open the panel.
        _toques.RemoveAll(t => (agora - t).TotalSeconds > 3);
        _toques.Add(agora);
        if (_toques.Count < 5) return;
        _toques.Clear();
        PedirEquipe();
    }

    internal void PedirEquipe()
    {
        // The panel opens only in totem mode, where the close button is hidden, and never twice.
        if (BotaoFechar.Visibility == Visibility.Visible || PainelEquipe.Visibility == Visibility.Visible)
            return;
        // Widens the window for the keyboard, up to the usable screen width.
        Width = Math.Min(920, Responsivo.AreaUtil().Width);
        EquipeLogin.Text = EquipeErro.Text = "";
        EquipeSenha.Clear();
        PainelEquipe.Visibility = Visibility.Visible;
        AjustarAltura();
        TecladoEquipe.Alvo = EquipeLogin;
        TecladoEquipe.Reiniciar();
        EquipeLogin.Focus();
    }

    private void EquipeCampo_Foco(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not Control campo || TecladoEquipe.Alvo == campo) return;
        TecladoEquipe.Alvo = campo;
        TecladoEquipe.Reiniciar();
    }

    /// <summary>
    /// Com o painel da equipe aberto numa tela baixa (menos de 780 de altura útil),
    /// esconde a mensagem e a barra para caber o teclado.
    /// </summary>
    private void AjustarAltura()
    {
        // For example, a usable height of 768 hides the message and the bar. Preencher sets the
        // bar again on the next refresh.
        var encolher = PainelEquipe.Visibility == Visibility.Visible
            && Responsivo.AreaUtil().Height < 780;
        TextoMensagem.Visibility = encolher ? Visibility.Collapsed : Visibility.Visible;
        if (encolher) Barra.Visibility = Visibility.Collapsed;
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e) => await EntrarAsync();

    internal async Task EntrarAsync()
    {
        if (!BotaoEntrar.IsEnabled) return; // ignora toques repetidos enquanto verifica
        if (DateTime.UtcNow < _bloqueadoAte)
        {
            // Rounds up, so 0.2 s remaining shows as "1 s".
            EquipeErro.Text = $"Muitas tentativas. Aguarde {Math.Ceiling((_bloqueadoAte - DateTime.UtcNow).TotalSeconds)} s.";
            return;
        }

        var login = EquipeLogin.Text.Trim();
        var senha = EquipeSenha.Password;
        if (login.Length == 0 || senha.Length == 0)
        {
            EquipeErro.Text = "Informe o usuário e a senha.";
            return;
        }
        BotaoEntrar.IsEnabled = false;
        EquipeErro.Text = "Verificando…";
        try
        {
            // Autenticação fora da thread de interface.
            await Task.Run(() => Autenticar(login, senha));
            _falhasEquipe = 0;
            // Unlocks this window and redraws it in caixa mode at the default width.
            _liberado = true;
            PainelEquipe.Visibility = Visibility.Collapsed;
            Width = 520;
            Preencher(VigiaBanco.Estado, VigiaBanco.Texto);
        }
        catch (RegraNegocioException ex)
        {
            EquipeSenha.Clear(); // a senha não fica na janela após a falha
            EquipeErro.Text = ex.Message;
            // On the fifth consecutive rejection, blocks access for one minute and restarts the
            // count, so five more attempts are allowed after the block.
            if (++_falhasEquipe >= TentativasEquipe)
            {
                _falhasEquipe = 0;
                _bloqueadoAte = DateTime.UtcNow.AddMinutes(1);
                EquipeErro.Text = "Muitas tentativas. Acesso bloqueado por 1 minuto.";
            }
        }
        catch (Exception ex)
        {
            EquipeErro.Text = "Sem conexão com o servidor: " + ex.GetBaseException().Message;
        }
        finally
        {
            BotaoEntrar.IsEnabled = true;
        }
    }

    /// <summary>Zera o contador de falhas e o bloqueio.</summary>
    internal static void EsquecerTentativas()
    {
        _falhasEquipe = 0;
        _bloqueadoAte = default;
    }

    private void Atualizar_Click(object sender, RoutedEventArgs e) => Atualizador.AplicarEReiniciar();

    private void Fechar_Click(object sender, RoutedEventArgs e)
    {
        // Must be set before Close, or the Closing handler cancels it.
        _podeFechar = true;
        Close();
        Application.Current.Shutdown();
    }
}
