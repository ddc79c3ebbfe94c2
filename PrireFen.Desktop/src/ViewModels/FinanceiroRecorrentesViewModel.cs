using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Contas recorrentes — contas a pagar fixas que se repetem.
/// </summary>
public class FinanceiroRecorrentesViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so the page opens the under-construction view showing only the title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Contas recorrentes";
    public override string Descricao => "Contas que se repetem";

    /// <summary>
    /// Nothing to load yet; callers awaiting this continue at once.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
