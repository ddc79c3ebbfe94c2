/*
 * Describes the track-shift page to the page catalog through static members, flagging it as not
 * ready, pointing it at the under-construction view, and loading nothing.
 */
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class PostoTurnosViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta      => false;
    public static Type View        => typeof(PaginaEmConstrucaoView);
    public override string Titulo    => "Turnos da pista";
    public override string Descricao => "Fechamento por frentista";
    public override Task CarregarAsync() => Task.CompletedTask;     // é um stub — não faz nada
}
