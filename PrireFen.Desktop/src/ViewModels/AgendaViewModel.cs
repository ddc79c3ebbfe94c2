/*
 * Catalogue page for the schedule: it reports not ready through Pronta, uses
 * PaginaEmConstrucaoView and loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class AgendaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Agenda";
    public override string Descricao => "Horários marcados";
    public override Task CarregarAsync() => Task.CompletedTask;
}
