/*
 * Declares the Encomendas page with its title and description; it reports itself not ready, shows
 * the under-construction view and loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Encomendas — pedidos de clientes para uma data.
/// </summary>
public class EncomendasViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Fixed false, paired with View below pointing at the placeholder view.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Encomendas";
    public override string Descricao => "Pedidos de clientes para uma data";

    /// <summary>
    /// Completes at once, since the page has no data to fetch.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
