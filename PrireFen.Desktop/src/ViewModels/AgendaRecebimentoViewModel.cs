/*
 * Catalogue page for the receiving schedule: Pronta reports false, the view maps to
 * PaginaEmConstrucaoView, and loading completes at once doing nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class AgendaRecebimentoViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Agenda de recebimento";
    public override string Descricao => "Entregas de fornecedores previstas";
    public override Task CarregarAsync() => Task.CompletedTask;
}
