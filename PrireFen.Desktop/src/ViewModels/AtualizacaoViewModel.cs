/*
 * Catalog page for program version and updates; flagged not ready, it shows the under-construction
 * view and loading does nothing.
 */
namespace PrireFen.Desktop.ViewModels;

public class AtualizacaoViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);
    public override string Titulo => "Atualização";
    public override string Descricao => "Versão do programa e atualizações";
    public override Task CarregarAsync() => Task.CompletedTask;
}
