/*
 * Catalog page for scale loading and labels; flagged not ready, it uses the under-construction
 * view and loads nothing.
 */
namespace PrireFen.Desktop.ViewModels;

public class BalancaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo => "Balança";
    public override string Descricao => "Carga e etiquetas da balança";
    public override Task CarregarAsync() => Task.CompletedTask;
}
