/*
 * Completing a delivery always throws; a sale creates no delivery record and returns null when
 * nothing requires one.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class EntregaServico
{
    public Entrega Concluir(Guid chave, int entregaId,
        IReadOnlyList<(int produtoId, decimal qtd)> itens, string recebidoPor, string documento,
        int usuarioId, DateTime? em = null)
        => throw RecursoIndisponivel.Erro("Entrega");
}

internal static class EntregaVenda
{
    // A venda pronta não abre uma entrega sem uso explícito.
    internal static Entrega? Criar(AppDbContext db, Venda v, EntregaNova? e, int usuarioId)
    {
        // With no delivery request, a sale whose items all need no delivery, including one with no
        // items, returns null.
        if (e is null && v.Itens.All(i => i.Entrega == StatusEntregaItem.NaoAplica)) return null;
        throw RecursoIndisponivel.Erro("Entrega da venda");
    }
    internal static void CancelarDaVenda(AppDbContext db, Venda v)
    {
        // Cancelling is a no-op unless a delivery row already references this sale.
        if (db.Entregas.AsNoTracking().Any(e => e.VendaId == v.Id))
            throw RecursoIndisponivel.Erro("Cancelar entrega da venda");
    }
}
