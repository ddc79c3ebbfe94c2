/*
 * Catalog page for the shop's first steps; it reports not ready, maps to PaginaEmConstrucaoView
 * and loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class ComeceAquiViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Comece aqui";
    public override string Descricao => "Primeiros passos da loja";
    public override Task CarregarAsync() => Task.CompletedTask;
}
