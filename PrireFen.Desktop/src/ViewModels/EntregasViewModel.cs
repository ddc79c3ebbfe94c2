using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// A entregar / retirar — fila de despacho de entregas e retiradas combinadas.
/// </summary>
public class EntregasViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so this entry opens the under-construction view showing only its title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "A entregar";
    public override string Descricao => "Entregas e retiradas combinadas";

    /// <summary>
    /// Nothing to load yet; returns a completed task so awaiting callers continue immediately.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
