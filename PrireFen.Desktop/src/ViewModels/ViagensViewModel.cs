namespace PrireFen.Desktop.ViewModels;

using PrireFen.Desktop.Views;

/// <summary>Viagens: página ainda não pronta.</summary>
public class ViagensViewModel : PaginaViewModel, IPaginaCatalogo
{
    public override string Titulo { get; } = "Viagens";
    public override string Descricao { get; } = "Saídas, entregadores e acerto";

    // Ainda não implementada: aparece só marcada como "Em construção".
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    /// <summary>
    /// Nothing to load, because the page only shows the under-construction view, so loading
    /// completes at once.
    /// </summary>
    public override Task CarregarAsync() => Task.CompletedTask;
}
