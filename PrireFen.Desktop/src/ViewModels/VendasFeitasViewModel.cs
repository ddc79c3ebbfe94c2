/*
 * Catalog page for finished sales that only supplies its title and description; no data is loaded
 * and it points at the placeholder view.
 */
using System;
using System.Threading.Tasks;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Vendas já fechadas — a desenvolver.</summary>
public class VendasFeitasViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Always false, and no other member changes it.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Vendas";
    public override string Descricao => "Vendas feitas, segunda via e cancelamento";

    public override Task CarregarAsync() => Task.CompletedTask;
}
