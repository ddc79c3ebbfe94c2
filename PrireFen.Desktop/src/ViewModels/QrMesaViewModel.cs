using System.Windows.Controls;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Pedido pelo QR da mesa. Página cadastrada e navegável, ainda sem
/// lógica — exibe a mensagem "em construção" para o operador.
/// </summary>
public class QrMesaViewModel : PaginaViewModel, IPaginaCatalogo
{
    public override string Titulo => "Pedido pelo QR da mesa";
    public override string Descricao => "QR de cada mesa e pedidos a aprovar";
    /// <summary>
    /// Same placeholder pattern: Pronta false, and View points to the shared under-construction
    /// screen.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    // Página em construção não busca dados do banco: nada a atualizar.
    public override Task CarregarAsync() => Task.CompletedTask;
}
