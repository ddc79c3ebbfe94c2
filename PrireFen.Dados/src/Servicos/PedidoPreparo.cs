/*
 * Preparation steps for a counter sale. Creating a paid order returns null when the item list is
 * empty and throws otherwise. Cancelling throws only when the sale is linked to an order.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

internal static class PedidoPreparo
{
    internal static Pedido? CriarPago(
        AppDbContext db,
        Venda v,
        IReadOnlyList<(VendaItem Item, IReadOnlyList<ComplementoEscolhido> Complementos)> itens,
        bool paraViagem,
        int usuarioId)
    {
        if (itens.Count == 0)
            return null;

        throw RecursoIndisponivel.Erro("Preparo da venda de balcão");
    }

    internal static void Cancelar(AppDbContext db, Venda v, int usuarioId)
    {
        // Either the sale's own PedidoId or any VendaPedidos row with its Id counts as a link. The
        // row check reads without change tracking.
        var bebeDePedido = v.PedidoId != null
            || db.VendaPedidos.AsNoTracking().Any(p => p.VendaId == v.Id);

        if (bebeDePedido)
            throw RecursoIndisponivel.Erro("Cancelar o preparo da venda");
    }
}
