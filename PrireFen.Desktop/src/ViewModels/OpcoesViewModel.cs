/*
 * Menu tab for the store options that is not ready yet: it gives a fixed title and description,
 * opens the under-construction view and loads nothing.
 */
using System;
using System.Threading.Tasks;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

public class OpcoesViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Opções";
    public override string Descricao => "Ajustes da loja, por assunto";

    public override Task CarregarAsync() => Task.CompletedTask;
}
