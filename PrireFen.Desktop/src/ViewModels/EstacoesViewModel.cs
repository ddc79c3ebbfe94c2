using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Estações e impressão — cozinha, bar e demais impressoras de preparo.
/// </summary>
public class EstacoesViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so this entry opens the under-construction view showing only its title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Estações e impressão";
    public override string Descricao => "Cozinha, bar e impressoras de preparo";

    /// <summary>
    /// Nothing to load yet; returns a completed task so awaiting callers continue immediately.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
