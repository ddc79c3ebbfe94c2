using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Vasilhame não está disponível: registrar ou estornar movimentos de vasilhame numa venda
// recusa a operação.
internal static class VasilhameVenda
{
    internal static void Registrar(AppDbContext db, Venda v,
        IReadOnlyList<(int ItemId, decimal Emprestado, decimal Devolvido)> linhas)
    {
        // An empty list passes, so sales without container lines go ahead.
        if (linhas.Count > 0) throw RecursoIndisponivel.Erro("Vasilhame");
    }

    internal static void Estornar(AppDbContext db, Venda v)
    {
        // Only sales with stored container movements block the reversal.
        if (db.VasilhameMovimentos.AsNoTracking().Any(m => m.VendaId == v.Id))
            throw RecursoIndisponivel.Erro("Estorno de vasilhame");
    }
}
