/*
 * Catalog page for recording goods that arrived; it reports not ready, maps to
 * PaginaEmConstrucaoView, and its load finishes immediately.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class ChegouMercadoriaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Chegou mercadoria";
    public override string Descricao => "Entrada simples do que chegou";
    public override Task CarregarAsync() => Task.CompletedTask;
}
