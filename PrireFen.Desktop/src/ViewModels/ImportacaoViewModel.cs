namespace PrireFen.Desktop.ViewModels;

/// <summary>Trazer produtos, clientes e estoque de uma planilha para o banco. Falta de onde puxar.</summary>
public class ImportacaoViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// This page isn't ready yet. It shows the under-construction placeholder, and loading has
    /// nothing to fetch.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Importação";
    public override string Descricao => "Trazer produtos e clientes de planilha";

    public override Task CarregarAsync() => Task.CompletedTask;
}
