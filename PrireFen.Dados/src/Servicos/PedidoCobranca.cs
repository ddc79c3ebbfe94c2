/*
 * Billing operations on a locked order: charging part of it, reopening it, and releasing it once
 * paid. Each of the three methods throws the exception that RecursoIndisponivel.Erro builds from
 * its feature label, and does nothing else.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

internal static class PedidoCobranca
{
    internal static void MarcarPago(AppDbContext db, Pedido travado, IReadOnlyList<(PedidoItem Item, decimal Quantidade, decimal Valor)> partes, Venda v)
        => throw RecursoIndisponivel.Erro("Cobrança parcial do pedido");

    internal static void Reabrir(AppDbContext db, Pedido travado, Venda v)
        => throw RecursoIndisponivel.Erro("Reabrir pedido");

    internal static void LiberarSePago(AppDbContext db, Pedido travado)
        => throw RecursoIndisponivel.Erro("Liberar pedido pago");
}
