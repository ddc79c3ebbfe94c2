using System.Windows;
using System.Windows.Threading;
using PrireFen.Dados;
using PrireFen.Dominio;

namespace PrireFen.Servidor;

/// <summary>
/// Aplicativo do servidor: confere a edição instalada e lê porta e pasta da linha de comando.
/// </summary>
public partial class App : Application
{
    /// <summary>Porta vinda do instalador — onde o Windows abriu passagem no firewall.</summary>
    public static int? PortaLinhaDeComando { get; private set; }

    /// <summary>Pasta-Dados escolhida na instalação.</summary>
    public static string? PastaLinhaDeComando { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += AoErro;

        // Confere se as bibliotecas pertencem à mesma edição.
        try { Edicao.ConferirConjunto(typeof(Banco).Assembly, typeof(App).Assembly); }
        catch (EdicaoInvalidaException ex)
        {
            MessageBox.Show(ex.Message, "Instalação", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // "--porta 9412": escuta direto na porta que o Windows liberou.
        for (int i = 0; i < e.Args.Length - 1; i++)
        {
            // A non-numeric port or one outside 1024–65535 leaves the property null.
            if (e.Args[i] == "--porta" && int.TryParse(e.Args[i + 1], out int porta) && porta is >= 1024 and <= 65535)
                PortaLinhaDeComando = porta;
            if (e.Args[i] == "--pasta" && !string.IsNullOrWhiteSpace(e.Args[i + 1]))
                PastaLinhaDeComando = e.Args[i + 1].Trim();
        }
    }

    private void AoErro(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show("Ocorreu um erro inesperado:\n\n" + e.Exception.GetBaseException().Message,
            $"{Edicao.Atual.Nome} — Instalação", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking it handled keeps the application running after the dialog.
        e.Handled = true;
    }
}
