using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Baixa FEFO do estoque por lote — chame com o lote adquirido (FOR UPDATE via FromSqlInterpolated).
/// </summary>
public static class LotesFefo
{
    /// <summary>
    /// Batch number of the one return-tracking batch per product; the ON CONFLICT in Devolver
    /// depends on (produto_id, numero) being unique.
    /// </summary>
    public const string NumeroDevolucao = "DEVOLUCAO";

    /// <summary>
    /// Uses the same FEFO order as ConsumirDetalhado, with expired batches last, and drops the
    /// per-batch breakdown.
    /// </summary>
    public static void Consumir(AppDbContext db, int produtoId, decimal quantidade)
    {
        ConsumirDetalhado(db, produtoId, quantidade);
    }

    /// <summary>Devolve a quantidade ao estoque por lote, só para produtos que controlam lote: primeiro
    /// reabastece o último lote aberto (ativo e dentro da validade); quando nenhum serve, cria — ou
    /// reaproveita — o lote de rastreio <see cref="NumeroDevolucao"/>, que nasce sem validade e com a
    /// quantidade que voltou.</summary>
    public static void Devolver(AppDbContext db, int produtoId, decimal quantidade)
    {
        // Zero or negative quantities, and products without batch control, change nothing.
        if (quantidade <= 0 || !ControlaLote(db, produtoId)) return;

        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var agora = DateTime.UtcNow;

        // FOR UPDATE: mesma trava que a baixa usa — devolução concorrente com uma venda não
        // se mistura nos saldos.
        var alvo = db.Lotes.FromSqlInterpolated($"""
            SELECT * FROM lotes
             WHERE produto_id = {produtoId} AND ativo AND (validade IS NULL OR validade >= {hoje})
             ORDER BY criado_em DESC, id DESC LIMIT 1
             FOR UPDATE
            """)
            .AsNoTracking()
            .ToList()
            .FirstOrDefault();

        if (alvo is not null)
        {
            // The increment is done in SQL rather than from the value read, while the row is still
            // locked by the FOR UPDATE above.
            db.Database.ExecuteSqlInterpolated($"UPDATE lotes SET quantidade = quantidade + {quantidade}, atualizado_em = {agora} WHERE id = {alvo.Id}");
            Sincronizar(db, alvo.Id);
            return;
        }

        // UQ (produto_id, numero): o lote de rastreio da devolução é um só por produto — reaproveitado
        // por conflito.
        db.Database.ExecuteSqlInterpolated($"""
            INSERT INTO lotes (produto_id, numero, quantidade, ativo, criado_em)
            VALUES ({produtoId}, {NumeroDevolucao}, {quantidade}, TRUE, {agora})
            ON CONFLICT (produto_id, numero) DO UPDATE
               SET quantidade = lotes.quantidade + EXCLUDED.quantidade, ativo = TRUE, atualizado_em = EXCLUDED.criado_em
            """);

        // O SQL cru não passa pelo rastreador: um lote de devolução já rastreado seria regravado com o
        // valor antigo no SaveChanges dos chamadores.
        foreach (var rastreado in db.Lotes.Local.Where(l => l.ProdutoId == produtoId && l.Numero == NumeroDevolucao).ToList())
            db.Entry(rastreado).Reload();
    }

    /// <summary>
    /// Baixa FEFO: consome primeiro os lotes com validade mais próxima, deixando os vencidos por último (a menos que <paramref name="vencidosPrimeiro"/>).
    /// Retorna (loteId, quantidade consumida) na ordem em que foram consumidos.
    /// </summary>
    internal static List<(int LoteId, decimal Quantidade)> ConsumirDetalhado(AppDbContext db, int produtoId, decimal quantidade, bool vencidosPrimeiro = false)
    {
        var consumido = new List<(int LoteId, decimal Quantidade)>();
        // Returns an empty list when there is nothing to take or the product has no batch control.
        if (quantidade <= 0 || !ControlaLote(db, produtoId)) return consumido;

        var hoje = DateOnly.FromDateTime(DateTime.Today);
        // Unless vencidosPrimeiro, batches that expired before today sort after all others.
        // Batches with no expiry date come last within their group.
        var alvo = db.Lotes.FromSqlInterpolated($"""
            SELECT * FROM lotes
             WHERE produto_id = {produtoId} AND ativo AND quantidade > 0
             ORDER BY CASE WHEN NOT {vencidosPrimeiro} AND validade IS NOT NULL AND validade < {hoje} THEN 1 ELSE 0 END,
                      validade ASC NULLS LAST, criado_em, id
             FOR UPDATE
            """)
            .AsNoTracking()
            .ToList();

        // If the batches hold less than requested, the loop simply runs out. Asking for 10 from
        // batches of 4 and 3 returns 4 and 3, and the missing 3 are not reported.
        var falta = quantidade;
        var agora = DateTime.UtcNow;
        foreach (var lote in alvo)
        {
            if (falta <= 0) break;
            // Takes the smaller of what is still missing and the batch balance: 5 missing from a
            // batch of 2 takes 2.
            var usado = Math.Min(falta, lote.Quantidade);
            db.Database.ExecuteSqlInterpolated($"UPDATE lotes SET quantidade = GREATEST(quantidade - {usado}, 0), atualizado_em = {agora} WHERE id = {lote.Id}");
            Sincronizar(db, lote.Id);
            consumido.Add(new(lote.Id, usado));
            falta -= usado;
        }
        return consumido;
    }

    /// <summary>
    /// Lê o flag do item: o contexto rastreado primeiro, o banco depois.
    /// </summary>
    private static bool ControlaLote(AppDbContext db, int produtoId)
        => db.Produtos.Local.FirstOrDefault(p => p.Id == produtoId)?.ControlaLote
           ?? db.Produtos.AsNoTracking().Where(p => p.Id == produtoId).Select(p => p.ControlaLote).FirstOrDefault();

    /// <summary>O update cru não passa pelo SaveChanges: sem isto, um caller que consuma lote e depois
    /// altere o mesmo Lote via Update(x) regravaria o saldo antigo por cima. O reload traz o banco e
    /// zera o estado de SUJO — do contrário um save posterior do caller (ex.: preço do produto)
    /// também regravaria o saldo antigo.</summary>
    private static void Sincronizar(AppDbContext db, int loteId)
    {
        var rastreado = db.Lotes.Local.FirstOrDefault(x => x.Id == loteId);
        if (rastreado is not null) db.Entry(rastreado).Reload();
    }
}
