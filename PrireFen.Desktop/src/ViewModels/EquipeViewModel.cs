using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Equipe — pessoas, funções e acesso aos recursos do sistema.
/// </summary>
public class EquipeViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so the page opens the under-construction view showing only the title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Equipe";
    public override string Descricao => "Pessoas, funções e acesso";

    /// <summary>
    /// Nothing to load yet; callers awaiting this continue at once.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
