/*
 * Lets the user type or import PostgreSQL connection details, test them, and save them to the
 * local configuration. Abrir shows the window modally and returns true only after Salvar_Click has
 * tested and saved a configuration. The constructor fills the fields from Banco.Config, using the
 * full connection string when one is present. Montar validates the port and builds a copy through
 * Aplicar. TestarAsync runs the connection test on a background thread and reports the result.
 */
namespace PrireFen.Desktop.Views;

using System.Windows;
using System.Windows.Media;
using Dados;
using Npgsql;
using Microsoft.Win32;

public partial class ConexaoWindow : Window
{
    /// <summary>
    /// Closing the window any other way leaves DialogResult unset, so ShowDialog does not return
    /// true and this returns false.
    /// </summary>
    public static bool Abrir(string? erro, Window? dono = null, bool permitirCancelar = false)
    {
        var janela = new ConexaoWindow(erro);
        if (dono != null)
        {
            janela.Owner = dono; // abre centralizada sobre a janela dona
            janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        if (permitirCancelar)
            janela.BotaoCancelar.Content = "Cancelar"; // é um pedido de troca, não a exigência de conexão

        return janela.ShowDialog() == true;
    }

    private ConexaoWindow(string? erro)
    {
        InitializeComponent();
        var cfg = Banco.Config;
        if (!string.IsNullOrWhiteSpace(cfg.ConnectionString))
        {
            // Config de versões antigas: preenche a partir da connection string completa.
            try
            {
                // Any exception from parsing here is swallowed by the empty catch, so fields
                // assigned before the failure keep their new values.
                var b = new NpgsqlConnectionStringBuilder(cfg.ConnectionString);
                Host.Text = b.Host ?? "localhost";
                Porta.Text = b.Port.ToString();
                NomeBanco.Text = b.Database ?? "prirefen";
                Usuario.Text = b.Username ?? "";
                Senha.Password = b.Password ?? "";
            }
            catch { }
        }
        else
        {
            Host.Text = cfg.Host;
            Porta.Text = cfg.Porta.ToString();
            NomeBanco.Text = cfg.Banco;
            Usuario.Text = cfg.Usuario;
            Senha.Password = cfg.Senha ?? "";
        }
        if (!string.IsNullOrWhiteSpace(erro))
        {
            PainelErro.Visibility = Visibility.Visible;
            TextoErro.Text = $"Não foi possível conectar ao banco de dados:\n{erro}";
        }
        Loaded += (_, _) => Host.Focus();
    }

    private ConfigLocal? Montar()
    {
        // The port must parse and lie in 1..65535. For example, "0" or "70000" shows an error and
        // returns null, so both Testar and Salvar stop.
        if (!int.TryParse(Porta.Text, out var porta) || porta is < 1 or > 65535)
        {
            Mostrar("Porta inválida.", false);
            return null;
        }
        return Aplicar(Banco.Config, Host.Text, porta, NomeBanco.Text, Usuario.Text, Senha.Password);
    }

    /// <summary>
    /// Aplica os campos da tela sobre uma cópia da configuração atual — as demais chaves,
    /// que esta janela não mostra, sobrevivem ao salvar.
    /// </summary>
    internal static ConfigLocal Aplicar(ConfigLocal atual, string host, int porta, string banco, string usuario, string senha)
    {
        // Working on a clone leaves Banco.Config untouched until SalvarConfig runs. Host, database
        // and user are trimmed, while the password is kept exactly as typed.
        var cfg = atual.Clonar();
        cfg.Host = host.Trim();
        cfg.Porta = porta;
        cfg.Banco = banco.Trim();
        cfg.Usuario = usuario.Trim();
        cfg.Senha = senha;
        cfg.ConnectionString = null; // usa os campos separados, que aceitam espaços e @ na senha
        return cfg;
    }

    private void Mostrar(string msg, bool ok)
    {
        Status.Text = msg;
        Status.Foreground = (Brush)FindResource(ok ? "PrimariaEscura" : "Perigo");
    }

    private async Task<bool> TestarAsync(ConfigLocal cfg)
    {
        // Both buttons stay disabled while the test runs, so a second test or save cannot start
        // meanwhile. TestarConexao yields null on success and otherwise the error text shown to
        // the user.
        BotaoTestar.IsEnabled = BotaoSalvar.IsEnabled = false;
        Mostrar("Testando conexão...", true);
        var cs = cfg.MontarConnectionString();
        var erro = await Task.Run(() => Banco.TestarConexao(cs));
        BotaoTestar.IsEnabled = BotaoSalvar.IsEnabled = true;
        Mostrar(erro == null ? "✓ Conexão funcionando." : "✗ " + erro, erro == null);
        return erro == null;
    }

    private async void Importar_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Arquivo de conexão Obveria Commerce (*.sccon)|*.sccon",
            Title = "Escolha o arquivo de conexão gerado no servidor",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The imported values are only copied into the fields and tested, not saved. Saving
            // still requires Salvar, which reads the fields again through Montar.
            var cfg = ArquivoConexao.Ler(dlg.FileName);
            Host.Text = cfg.Host;
            Porta.Text = cfg.Porta.ToString();
            NomeBanco.Text = cfg.Banco;
            Usuario.Text = cfg.Usuario;
            Senha.Password = cfg.Senha ?? "";
            if (await TestarAsync(cfg))
                Mostrar("✓ Conexão importada e funcionando. Clique em \"Salvar e entrar\". Depois, apague o arquivo do pendrive.", true);
        }
        catch (Exception ex)
        {
            Mostrar("Não foi possível ler o arquivo: " + ex.Message, false);
        }
    }

    private async void Testar_Click(object sender, RoutedEventArgs e)
    {
        if (Montar() is { } cfg)
            await TestarAsync(cfg);
    }

    private async void Salvar_Click(object sender, RoutedEventArgs e)
    {
        if (Montar() is not { } cfg) return;
        // If saving throws after a successful test, DialogResult stays unset and the window
        // remains open showing the error.
        if (!await TestarAsync(cfg)) return; // só grava se conectar de verdade
        try
        {
            Banco.SalvarConfig(cfg);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Mostrar("Não foi possível salvar a configuração: " + ex.Message, false);
        }
    }
}
