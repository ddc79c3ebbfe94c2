/*
 * Stock reservations for one item of a quote, a service order or a sale. Reservar adds an active
 * reservation and raises the product's EstoqueReservado. Consumir uses up the active reservations,
 * oldest first, up to the requested amount. Liberar releases all of them. Both lowering paths go
 * through Baixar, so the reserved total never drops below zero. Each method changes the product it
 * is given in memory and saves it in the same SaveChanges call as the reservation rows.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Primitivas da reserva. Chamadas com o produto já travado e, no fim, chamam
/// SaveChanges junto com o EstoqueReservado do produto.
/// </summary>
internal static class Reservas
{
    /// <summary>Reserva acima do disponível só quando <paramref name="permitirAcima"/>.</summary>
    internal static ReservaEstoque Reservar(AppDbContext db, Produto travado, decimal qtd,
        OrigemReserva origem, int? documentoItemId, int? osItemId, int? vendaItemId,
        DateTime? expiraEm, bool permitirAcima)
    {
        // The amount is rounded before the zero check, so 0.00004 becomes 0 and is rejected.
        qtd = Math.Round(qtd, 4);
        if (qtd <= 0) throw new RegraNegocioException("A quantidade a reservar deve ser maior que zero.");
        if (!MotorEstoque.Controla(travado)) throw new RegraNegocioException($"\"{travado.Nome}\" não controla estoque: não há o que reservar.");

        // The origin decides which item id counts: Orcamento uses documentoItemId and OrdemServico
        // uses osItemId. Any other origin falls to vendaItemId.
        int? origemId = origem switch { OrigemReserva.Orcamento => documentoItemId, OrigemReserva.OrdemServico => osItemId, _ => vendaItemId };
        if (origemId == null) throw new RegraNegocioException("A reserva precisa dizer de qual item é.");

        // With permitirAcima the reservation may exceed Disponivel. The message shows 0 instead of
        // a negative amount available.
        if (!permitirAcima && qtd > travado.Disponivel)
            throw new RegraNegocioException($"Só há {Math.Max(0, travado.Disponivel):0.###} {travado.Unidade} de \"{travado.Nome}\" livres para reservar.");

        // Only the id that matches the origin is stored. Ids passed for the other origins are set
        // to null.
        var r = new ReservaEstoque
        {
            ProdutoId = travado.Id, Quantidade = qtd, Origem = origem,
            DocumentoItemId = origem == OrigemReserva.Orcamento ? documentoItemId : null,
            OrdemServicoItemId = origem == OrigemReserva.OrdemServico ? osItemId : null,
            VendaItemId = origem == OrigemReserva.Venda ? vendaItemId : null,
            ExpiraEm = expiraEm,
        };
        db.ReservasEstoque.Add(r);
        // The counter goes up by the same rounded amount that is stored on the row.
        travado.EstoqueReservado += qtd;
        db.SaveChanges();
        return r;
    }

    /// <summary>
    /// Baixa do que foi usado, parcela por parcela. Nunca mais do que
    /// está reservado no item.
    /// </summary>
    internal static decimal Consumir(AppDbContext db, Produto travado,
        OrigemReserva origem, int refId, decimal qtd)
    {
        // A request that rounds to zero or below returns 0 without touching or saving anything.
        var pedir = Math.Round(qtd, 4);
        if (pedir <= 0) return 0;

        var consumida = 0m;
        var agora = DateTime.UtcNow;
        // Example: active reservations of 3 and 5, request 4. The first is used in full, 1 is
        // taken from the second, which keeps 4, and the method returns 4.
        foreach (var r in Ativas(db, travado.Id, origem, refId))
        {
            if (pedir <= 0) break;
            var quanto = Math.Min(pedir, r.Quantidade);
            // A reservation used in full keeps its Quantidade and only changes status. A partial
            // use lowers the quantity and leaves it active.
            if (quanto == r.Quantidade) r.Status = StatusReservaEstoque.Usada;
            else r.Quantidade -= quanto;
            r.AtualizadoEm = agora;
            consumida += quanto;
            pedir -= quanto;
        }

        // Only what was actually found is lowered and returned. Asking for 10 against 8 reserved
        // gives 8.
        Baixar(travado, consumida);
        if (consumida > 0) db.SaveChanges();
        return consumida;
    }

    internal static void Liberar(AppDbContext db, Produto travado, OrigemReserva origem, int refId)
    {
        var ativas = Ativas(db, travado.Id, origem, refId);
        if (ativas.Count == 0) return;
        var agora = DateTime.UtcNow;
        foreach (var r in ativas) { r.Status = StatusReservaEstoque.Liberada; r.AtualizadoEm = agora; }
        // The sum uses the quantities left on the active rows, which already reflect any earlier
        // partial use.
        Baixar(travado, ativas.Sum(r => r.Quantidade));
        db.SaveChanges();
    }

    private static List<ReservaEstoque> Ativas(AppDbContext db, int produtoId, OrigemReserva origem, int refId)
    {
        IQueryable<ReservaEstoque> q = db.ReservasEstoque.Where(r => r.ProdutoId == produtoId && r.Origem == origem && r.Status == StatusReservaEstoque.Ativa);
        // The refId is compared with the same column Reservar filled for this origin.
        q = origem switch
        {
            OrigemReserva.Orcamento => q.Where(r => r.DocumentoItemId == refId),
            OrigemReserva.OrdemServico => q.Where(r => r.OrdemServicoItemId == refId),
            _ => q.Where(r => r.VendaItemId == refId),
        };
        // Ordering by Id sets the oldest-first order that Consumir uses.
        return q.OrderBy(r => r.Id).ToList();
    }

    // Nunca deixa o reservado negativo.
    private static void Baixar(Produto travado, decimal q)
        => travado.EstoqueReservado = Math.Max(0, travado.EstoqueReservado - q);
}
