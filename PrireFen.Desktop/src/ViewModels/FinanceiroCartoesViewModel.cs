using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Cartões a receber — recebíveis das vendas em cartão, taxas e recebimentos.
/// </summary>
public class FinanceiroCartoesViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Not ready, so this entry opens the under-construction view showing only its title and
    /// description.
    /// </summary>
    public static bool Pronta => false;
    public static System.Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Cartões a receber";
    public override string Descricao => "Vendas no cartão, taxas e recebimentos";

    /// <summary>
    /// Nothing to load yet; returns a completed task so awaiting callers continue immediately.
    /// </summary>
    public override System.Threading.Tasks.Task CarregarAsync()
        => System.Threading.Tasks.Task.CompletedTask;
}
