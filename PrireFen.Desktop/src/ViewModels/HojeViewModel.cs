namespace PrireFen.Desktop.ViewModels;

/// <summary>O que precisa de atenção no dia, com uma ação do lado de cada coisa. Falta de onde puxar.</summary>
public class HojeViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// This page isn't ready yet. It uses the under-construction placeholder, and loading completes
    /// immediately without fetching anything.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "O que precisa de você hoje";
    public override string Descricao => "Avisos do dia, com uma ação cada";

    public override Task CarregarAsync() => Task.CompletedTask;
}
