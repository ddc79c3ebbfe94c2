/*
 * Catalog page for brands and collections with Pronta false, PaginaEmConstrucaoView as its view,
 * and a CarregarAsync that does nothing.
 */
namespace PrireFen.Desktop.ViewModels;

public class MarcasViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool     Pronta => false;
    public static Type     View   => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo    => "Marcas e coleções";
    public override string Descricao => "Marcas, coleções e famílias";

    public override Task CarregarAsync() => Task.CompletedTask;
}
