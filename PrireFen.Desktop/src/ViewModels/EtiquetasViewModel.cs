using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Etiquetas — modelos de etiqueta e impressão em lote dos preços.
/// </summary>
public class EtiquetasViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so the page opens the under-construction view showing only the title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Etiquetas";
    public override string Descricao => "Modelos e impressão de etiquetas";

    /// <summary>
    /// Nothing to load yet; callers awaiting this continue at once.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
