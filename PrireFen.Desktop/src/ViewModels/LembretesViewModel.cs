namespace PrireFen.Desktop.ViewModels;

/// <summary>Revisões, retornos e avisos marcados com data. Falta de onde puxar esses dados no banco.</summary>
public class LembretesViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// This page isn't ready yet. It shows the under-construction placeholder, and loading has
    /// nothing to fetch.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Lembretes";
    public override string Descricao => "Retornos e revisões a avisar";

    public override Task CarregarAsync() => Task.CompletedTask;
}
