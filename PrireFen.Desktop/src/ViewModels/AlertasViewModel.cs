/*
 * Catalogue page for alerts: it reports not ready through Pronta, uses PaginaEmConstrucaoView and
 * loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class AlertasViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Alertas";
    public override string Descricao => "Avisos abertos da loja";
    public override Task CarregarAsync() => Task.CompletedTask;
}
