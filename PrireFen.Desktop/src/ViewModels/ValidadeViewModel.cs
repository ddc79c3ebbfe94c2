/*
 * Catalog page for the validity section that loads no data: it reports itself as not ready and
 * shows the shared placeholder view.
 */
using System;
using System.Threading.Tasks;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Produtos perto de vencer, promoções — a desenvolver.</summary>
public class ValidadeViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Validade";
    public override string Descricao => "Vencidos, a vencer e descontos por validade";

    /// <summary>
    /// Returns an already completed task, so loading never waits.
    /// </summary>
    public override Task CarregarAsync() => Task.CompletedTask;
}
