using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop;

/// <summary>Ponte entre telas-janela (que foram top-level e hoje dependem da
/// MainWindow, para não abrir uma janela para cada página) e a própria
/// navegação da MainWindow.</summary>
public static class Navegacao
{
    /// <summary>
    /// This is null while no MainWindow is the application's main window, for example on the login
    /// screen. Every method then does nothing.
    /// </summary>
    private static MainViewModel? Principal =>
        (Application.Current?.MainWindow as MainWindow)?.ViewModel;

    public static async Task IrParaAsync(string pagina)
    {
        if (Principal is { } m) await m.Navegar(pagina);
    }

    public static async Task<T?> IrParaAsync<T>(string pagina) where T : PaginaViewModel
    {
        if (Principal is not { } m) return null;
        await m.Navegar(pagina);
        // This is null when the page reached is not a T.
        return m.PaginaAtual as T;
    }

    public static async Task CobrarPedidoAsync(int pedidoId)
    {
        if (Principal is not { } m) return;
        // Navigate first, so the order loads into the sales page that is showing.
        await m.Navegar("Vendas");
        await m.Vendas.CarregarPedidoAsync(pedidoId);
    }

    public static async Task CobrarAbastecimentosAsync(IReadOnlyList<int> ids)
    {
        if (Principal is not { } m) return;
        await m.Navegar("Vendas");
        await m.Vendas.CarregarAbastecimentosAsync(ids);
    }
}
