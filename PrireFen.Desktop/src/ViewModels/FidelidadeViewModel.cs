/*
 * Declares the Clube page for customer loyalty and cashback; it reports itself not ready, shows
 * the under-construction view and loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Clube e cashback — programa de fidelidade dos clientes.
/// </summary>
public class FidelidadeViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Clube";
    public override string Descricao => "Clube de descontos e cashback";

    /// <summary>
    /// Returns an already completed task, so loading this page does no work.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
