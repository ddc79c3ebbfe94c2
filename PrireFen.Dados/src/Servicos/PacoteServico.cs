using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed class PacoteServico : IPacoteVenda
{
    public void Criar(AppDbContext db, Venda v)
    {
        // Venda de produto "É PACOTE": a entrada do cliente é a compra do pacote.
        var ids = v.Itens.Select(i => i.ProdutoId).Distinct().ToList();
        // Throws when any sold product is itself a package, i.e. owns package items.
        if (db.PacoteItens.AsNoTracking().Any(p => ids.Contains(p.PacoteId)))
            throw RecursoIndisponivel.Erro("Venda de pacote");
    }

    public void Usar(AppDbContext db, int pacoteSaldoId, Venda v)
        => throw RecursoIndisponivel.Erro("Uso de pacote");

    public void Estornar(AppDbContext db, Venda v)
    {
        // Devolução ou cancelamento de venda que criou saldos de pacote.
        var ids = v.Itens.Select(i => i.Id).ToList();
        // Blocks reversal if balances came from these items or a package was used in an
        // appointment of this sale.
        if (db.PacotesCliente.AsNoTracking().Any(p => ids.Contains(p.VendaItemId))
            || db.AgendamentoServicos.AsNoTracking()
                .Any(s => s.PacoteSaldoId != null
                          && db.Agendamentos
                              .Any(a => a.Id == s.AgendamentoId && a.VendaId == v.Id)))
            throw RecursoIndisponivel.Erro("Estorno de pacote");
    }
}
