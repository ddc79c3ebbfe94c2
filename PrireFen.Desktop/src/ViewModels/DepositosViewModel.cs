/*
 * Registers the Depósitos page in the catalog as not ready, in both the Catalogo attribute and the
 * static Pronta property, and maps it to the under-construction view.
 */
using System.ComponentModel;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Depósitos — saldos por local e transferências. Ainda não implementado.</summary>
[Catalogo("Depósitos", @"M3,6 h18 v4 h-18 z M5,11 h14 v9 h-14 z", NomeAmigavel = "Depósitos e transferências", Pronta = false,
    Tags = "deposito transferencia saldo local estoque")]
[Description("Saldos por depósito e transferências")]
public class DepositosViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Depósitos";
    public override string Descricao => "Saldos por depósito e transferências";
    /// <summary>
    /// There is nothing to load, so an already completed task is returned.
    /// </summary>
    public override Task CarregarAsync() => Task.CompletedTask;
}
