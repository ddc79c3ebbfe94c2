/*
 * Catalogue page for delivery areas: Pronta is false, the view is PaginaEmConstrucaoView, and
 * loading completes immediately.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class AreasEntregaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Áreas de entrega";
    public override string Descricao => "Bairros, taxas e prazos";
    public override Task CarregarAsync() => Task.CompletedTask;
}
