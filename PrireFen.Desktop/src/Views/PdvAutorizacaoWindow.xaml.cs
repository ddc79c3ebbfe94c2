/*
 * Shows a modal dialog that asks a supervisor to authorize an action, either by badge or by login
 * and password, and returns the supervisor's id or null. The check runs on a worker thread through
 * AutorizacaoServico. The inputs are disabled while the check runs and while the service reports a
 * lockout for the terminal. A one-second timer keeps re-reading the lockout so the inputs come
 * back when it ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Porta de aprovação do fluxo de caixa. A operadora não consegue continuar
/// sem um supervisor com permissão específica; crachá aproxima, senha digitada.
/// </summary>
public partial class PdvAutorizacaoWindow : Window
{
    private readonly PermissaoChave _permissao;
    private readonly string _acao;
    private readonly string? _detalhes;
    private int? _supervisorId;
    private readonly DispatcherTimer _relogio = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _ocupado;

    /// <summary>
    /// Returns null when the dialog closes without a successful check, because _supervisorId is set
    /// only on success.
    /// </summary>
    public static int? Pedir(PermissaoChave permissao, string acao, string detalhes)
    {
        var dono = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        var janela = new PdvAutorizacaoWindow(permissao, acao, detalhes);
        // Owner is set only on a loaded window; otherwise the dialog centers on the screen.
        if (dono != null && dono.IsLoaded)
            janela.Owner = dono;
        else
            janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        janela.ShowDialog();
        return janela._supervisorId;
    }

    internal PdvAutorizacaoWindow(PermissaoChave permissao, string acao, string detalhes)
    {
        InitializeComponent();
        _permissao = permissao;
        _acao = string.IsNullOrWhiteSpace(acao) ? "Autorização" : acao.Trim();
        _detalhes = string.IsNullOrWhiteSpace(detalhes) ? null : detalhes.Trim();

        TextoAcao.Text = _acao;
        TextoDetalhes.Text = _detalhes ?? "";
        TextoDetalhes.Visibility = _detalhes == null ? Visibility.Collapsed : Visibility.Visible;

        _relogio.Tick += (_, _) => AtualizarBloqueio();
        Loaded += (_, _) =>
        {
            AtualizarBloqueio();
            Cracha.Focus();
        };
        Closed += (_, _) => _relogio.Stop();
    }

    private void AtualizarBloqueio()
    {
        // A non-null TimeSpan means the terminal is locked. For example, 4.2 s remaining shows
        // "Aguarde 5 s".
        var restante = AutorizacaoServico.Bloqueio(Sessao.Terminal);
        if (restante is { } t)
        {
            Erro($"Autorização bloqueada por excesso de tentativas. Aguarde {Math.Ceiling(t.TotalSeconds):0} s.");
            Habilitar(false);
            _relogio.Start();
            return;
        }

        // A running timer marks an earlier lockout, so only then are the error hidden and the
        // inputs re-enabled. Without a lockout nothing changes here, and any error shown stays
        // visible.
        if (_relogio.IsEnabled)
        {
            _relogio.Stop();
            CaixaErro.Visibility = Visibility.Collapsed;
            Habilitar(true);
            Cracha.Focus();
        }
    }

    private void Habilitar(bool sim)
    {
        // While a check is running, the inputs stay disabled even when asked to enable.
        var libera = sim && !_ocupado;
        Cracha.IsEnabled = Login.IsEnabled = SenhaSupervisor.IsEnabled = BotaoLiberar.IsEnabled = libera;
    }

    private void Erro(string msg)
    {
        TextoErro.Text = msg;
        CaixaErro.Visibility = Visibility.Visible;
    }

    private void Cracha_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        _ = VerificarAsync(porCracha: true);
    }

    private void Login_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        SenhaSupervisor.Focus();
    }

    private void Senha_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        _ = VerificarAsync(porCracha: false);
    }

    private void Liberar_Click(object sender, RoutedEventArgs e)
        => _ = VerificarAsync(porCracha: Cracha.Password.Length > 0 || Login.Text.Trim().Length == 0);

    private async Task VerificarAsync(bool porCracha)
    {
        var cracha = Cracha.Password.Trim();
        var login = Login.Text.Trim();
        var senha = SenhaSupervisor.Password;

        if (porCracha && cracha.Length == 0)
        {
            Erro("Aproxime o crachá do supervisor.");
            Cracha.Focus();
            return;
        }

        if (!porCracha && string.IsNullOrWhiteSpace(senha))
        {
            Erro("Informe a senha do supervisor.");
            SenhaSupervisor.Focus();
            return;
        }

        _ocupado = true;
        Habilitar(false);
        TextoOcupado.Visibility = Visibility.Visible;

        Usuario? supervisor = null;
        string? erro = null;
        try
        {
            // Every value the worker needs is read here on the UI thread, before Task.Run hands
            // the work to another thread.
            var acao = _acao;
            var detalhes = _detalhes;
            var solicitante = Sessao.Usuario?.Id;
            var terminal = Sessao.Terminal;
            var permissao = _permissao.Valor;
            supervisor = await Task.Run<Usuario?>(() => porCracha
                ? new AutorizacaoServico().AutorizarPorCracha(cracha, acao, detalhes, solicitante, terminal, permissao)
                : new AutorizacaoServico().AutorizarPorSenha(login, senha, acao, detalhes, solicitante, terminal, permissao));
        }
        catch (Exception ex) { erro = ex.Message; }
        finally
        {
            // The inputs are re-enabled even after a failure; the later AtualizarBloqueio call
            // disables them again if this attempt caused a lockout.
            _ocupado = false;
            TextoOcupado.Visibility = Visibility.Collapsed;
            Habilitar(true);
        }

        // A service exception shows its own message, and a null result is a rejection with a
        // generic message. Both clear the secret fields and recheck the lockout.
        if (erro != null)
        {
            Erro(erro);
            SenhaSupervisor.Clear();
            if (porCracha) { Cracha.Clear(); Cracha.Focus(); } else SenhaSupervisor.Focus();
            AtualizarBloqueio();
            return;
        }

        if (supervisor == null)
        {
            Erro("Não foi possível confirmar a autorização.");
            Cracha.Clear();
            SenhaSupervisor.Clear();
            AtualizarBloqueio();
            (porCracha ? (System.Windows.UIElement)Cracha : SenhaSupervisor).Focus();
            return;
        }

        _supervisorId = supervisor.Id;
        // Setting DialogResult closes the dialog and lets Pedir return the id.
        DialogResult = true;
    }
}
