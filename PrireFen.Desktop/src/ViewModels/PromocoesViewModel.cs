using System.Windows.Controls;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Ofertas e promoções. Página cadastrada e navegável, ainda sem
/// lógica — exibe a mensagem "em construção" para o operador.
/// </summary>
public class PromocoesViewModel : PaginaViewModel, IPaginaCatalogo
{
    public override string Titulo => "Ofertas";
    public override string Descricao => "Ofertas e promoções";
    /// <summary>
    /// The page stays navigable while Pronta is false; View points to the shared under-construction
    /// screen.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    // Página em construção não busca dados do banco: nada a atualizar.
    public override Task CarregarAsync() => Task.CompletedTask;
}
