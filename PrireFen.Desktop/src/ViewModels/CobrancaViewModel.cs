/*
 * Catalog page for overdue accounts and contacts made; it reports not ready, maps to
 * PaginaEmConstrucaoView and loads nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class CobrancaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    public override string Titulo => "Cobrança";
    public override string Descricao => "Atrasados e contatos feitos";
    public override Task CarregarAsync() => Task.CompletedTask;
}
