using System.Text.Json;
using Velopack;
using PrireFen.Desktop.ViewModels;
using PrireFen.Dominio;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop;

/// <summary>Ponto de entrada do Windows: aplica o Velopack, garante uma única
/// instância e só então sobe a aplicação.</summary>
public static class Programa
{
    [STAThread]
    public static void Main(string[] args)
    {
        // This must run first, because Velopack may handle install or update hooks and exit.
        VelopackApp.Build().Run();

        using var instancia = InstanciaUnica.Pegar();
        // Null means startup ends without opening the app.
        if (instancia is null) return;

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
