namespace PrireFen.Desktop.ViewModels;

/// <summary>Cor, tamanho e variações — montar a grade de um produto. Falta a grade no banco.</summary>
public class GradeViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// This page isn't ready yet. It shows the under-construction placeholder, and loading has
    /// nothing to fetch.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Grade";
    public override string Descricao => "Cores, tamanhos e variações";

    public override Task CarregarAsync() => Task.CompletedTask;
}
