using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Etiquetas pendentes — etiquetas de preço da gôndola que precisam ser
/// trocadas.
/// </summary>
public class EtiquetasPendentesViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so this entry opens the under-construction view showing only its title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Etiquetas pendentes";
    public override string Descricao => "Etiquetas a trocar na gôndola";

    /// <summary>
    /// Nothing to load yet; returns a completed task so awaiting callers continue immediately.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
