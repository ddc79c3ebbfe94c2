/*
 * Catalog page for menu add-ons, extras and hours that reports itself not ready, maps to
 * PaginaEmConstrucaoView and loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class CardapioViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Cardápio e complementos";
    public override string Descricao => "Complementos, adicionais e horários";
    public override Task CarregarAsync() => Task.CompletedTask;
}
