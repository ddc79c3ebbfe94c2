/*
 * Login dialog that switches to a first-administrator form when no user exists yet. Either
 * successful path stores the user in Sessao.Usuario and closes the dialog with DialogResult true;
 * the free edition changes only the branding and the title.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public partial class LoginWindow : Window
{
    private readonly UsuarioServico _usuarios = new();
    private int _falhas;

    public LoginWindow()
    {
        InitializeComponent();
        if (Edicao.Atual.Gratuita)
        {
            MarcaEdicao.Text = "Commerce Free";
            Title = Edicao.Atual.Nome + " — Entrar";
        }
        Versao.Text = "versão " + (typeof(App).Assembly.GetName().Version?.ToString(3));

        // Chosen once at construction: it picks the visible panel and which button Enter triggers.
        bool primeiro = !_usuarios.ExisteAlgumUsuario();
        PainelLogin.Visibility = primeiro ? Visibility.Collapsed : Visibility.Visible;
        PainelPrimeiro.Visibility = primeiro ? Visibility.Visible : Visibility.Collapsed;
        BotaoEntrar.IsDefault = !primeiro;
        BotaoCriar.IsDefault = primeiro;

        Loaded += (_, _) =>
        {
            if (primeiro) NovoNome.Focus();
            else Login.Focus();
        };
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e)
    {
        ErroLogin.Text = "";
        BotaoEntrar.IsEnabled = false;
        try
        {
            string login = Login.Text, senha = SenhaLogin.Password;
            // Both fields are read on the UI thread before Task.Run, because WPF controls can't be
            // touched from the worker thread.
            Sessao.Usuario = await Task.Run(() => _usuarios.Autenticar(login, senha, false));
            DialogResult = true;
        }
        catch (RegraNegocioException ex)
        {
            ErroLogin.Text = ex.Message;
            SenhaLogin.Clear();
            SenhaLogin.Focus();
            // From the third failure on, the button stays disabled for min(failures, 10) seconds:
            // the 3rd waits 3 s, the 12th waits 10 s. The counter never resets while this window
            // is open.
            if (++_falhas >= 3)
                await Task.Delay(Math.Min(_falhas, 10) * 1000);
        }
        catch (Exception ex)
        {
            Dialogo.Erro(ex);
        }
        finally
        {
            BotaoEntrar.IsEnabled = true;
        }
    }

    private void CriarAdmin_Click(object sender, RoutedEventArgs e)
    {
        ErroPrimeiro.Text = "";
        try
        {
            // The mismatch is thrown as a business-rule error, so it appears inline like the
            // service's own validation messages.
            if (NovaSenha.Password != NovaSenha2.Password)
                throw new RegraNegocioException("As senhas não conferem.");
            Sessao.Usuario = _usuarios.CriarPrimeiroAdministrador(NovoLogin.Text, NovoNome.Text, NovaSenha.Password);
            DialogResult = true;
        }
        catch (RegraNegocioException ex)
        {
            ErroPrimeiro.Text = ex.Message;
        }
        catch (Exception ex)
        {
            Dialogo.Erro(ex);
        }
    }
}
