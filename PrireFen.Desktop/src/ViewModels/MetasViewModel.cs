/*
 * Catalog page for store and personal goals with Pronta false, PaginaEmConstrucaoView as its view,
 * and an empty CarregarAsync.
 */
namespace PrireFen.Desktop.ViewModels;

public class MetasViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool     Pronta => false;
    public static Type     View   => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo    => "Metas";
    public override string Descricao => "Metas da loja e de cada pessoa";

    public override Task CarregarAsync() => Task.CompletedTask;
}
