/*
 * Catalog page for checking closed cash registers; flagged not ready, it uses the
 * under-construction view and CarregarAsync returns an already completed task.
 */
namespace PrireFen.Desktop.ViewModels;

public class CaixaConferenciaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo => "Conferência de caixa";
    public override string Descricao => "Conferir caixas fechados e tratar diferenças";
    public override Task CarregarAsync() => Task.CompletedTask;
}
