/*
 * Registers the Crediário page in the catalog as not ready, in both the Catalogo attribute and the
 * static Pronta property, and maps it to the under-construction view.
 */
using System.ComponentModel;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Crediário — carnês, parcelas e renegociação. Ainda não implementado.</summary>
[Catalogo("Crediário", @"M4,5 h16 v13 h-16 z m3,6 h7 m-7,3 h10 M7,16 h4", NomeAmigavel = "Carnês e parcelas", Pronta = false,
    Tags = "crediario parcela carne renegociar a prazo credito")]
[Description("Carnês, parcelas e renegociação")]
public class CrediarioViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Crediário";
    public override string Descricao => "Carnês, parcelas e renegociação";
    /// <summary>
    /// There is nothing to load, so an already completed task is returned.
    /// </summary>
    public override Task CarregarAsync() => Task.CompletedTask;
}
