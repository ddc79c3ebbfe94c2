using System.Data;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Gravações nas tabelas auxiliares, feitas por upsert em SQL bruto.</summary>
internal static class GravacoesAuxiliares
{
    /// <summary>
    /// Anota quem precisa de etiqueta nova, uma linha por produto (vale a última anotação recebida de cada um).
    /// Uma anotação ainda pendente do mesmo produto é atualizada em vez de duplicada.
    /// </summary>
    internal static void Etiquetas(AppDbContext db, IEnumerable<EtiquetaAMarcar> etiquetas)
    {
        // Keeps only the last entry per product, because PostgreSQL rejects an ON CONFLICT DO
        // UPDATE that hits the same row twice in one statement. Sorting by product id makes
        // concurrent batches touch rows in the same order.
        var lote = etiquetas.GroupBy(e => e.ProdutoId).Select(g => g.Last()).OrderBy(e => e.ProdutoId).ToList();
        // An empty input sends no statement.
        if (lote.Count == 0) return;
        // The three arrays are zipped by position in unnest, so they must stay the same length and
        // order.
        var produtos = lote.Select(e => e.ProdutoId).ToArray();
        var motivos = lote.Select(e => (short)e.Motivo).ToArray();
        var precos = lote.Select(e => e.Preco).ToArray();
        var agora = DateTime.UtcNow;
        // The WHERE on ON CONFLICT needs a matching partial unique index. A printed or cancelled
        // label does not conflict, so a new pending row is inserted.
        db.Database.ExecuteSql($"""
            INSERT INTO etiquetas_pendentes (produto_id, motivo, preco, criado_em, cancelada)
            SELECT x.produto_id, x.motivo, x.preco, {agora}, false
              FROM unnest({produtos}, {motivos}, {precos}) AS x(produto_id, motivo, preco) ORDER BY x.produto_id
            ON CONFLICT (produto_id) WHERE impressa_em IS NULL AND NOT cancelada
            DO UPDATE SET motivo = EXCLUDED.motivo, preco = EXCLUDED.preco, criado_em = EXCLUDED.criado_em
            """);
    }

    /// <summary>
    /// Abre o alerta ou, se já houver um aberto com a mesma chave, atualiza a gravidade e o texto dele.
    /// </summary>
    internal static void Alertas(AppDbContext db, IEnumerable<AlertaNovo> alertas)
    {
        var agora = DateTime.UtcNow;
        // One statement per alert, all sharing the same timestamp. Duplicate keys keep the last
        // alert, and keys go in ordinal order.
        foreach (var a in alertas.GroupBy(a => a.Chave).Select(g => g.Last()).OrderBy(a => a.Chave, StringComparer.Ordinal))
            db.Database.ExecuteSql($"""
                INSERT INTO alertas (chave, tipo, gravidade, titulo, detalhe, pagina, permissao, criado_em)
                VALUES ({Cortar(a.Chave, 120)}, {a.Tipo}, {(short)a.Gravidade}, {Cortar(a.Titulo, 150)}, {Cortar(a.Detalhe, 500)}, {a.Pagina}, {a.Permissao}, {agora})
                ON CONFLICT (chave) WHERE resolvido_em IS NULL
                DO UPDATE SET gravidade = EXCLUDED.gravidade, titulo = EXCLUDED.titulo, detalhe = EXCLUDED.detalhe, atualizado_em = EXCLUDED.criado_em
                """);
    }

    /// <summary>
    /// Anota um código que não virou produto, contando as repetições. Um código já resolvido volta a ficar pendente;
    /// o preço praticado só substitui o anterior quando vem informado.
    /// </summary>
    internal static void CodigoNaoEncontrado(AppDbContext db, string codigo, string origem, decimal? precoPraticado = null)
    {
        // A null code throws here. A code made only of spaces trims to empty and is skipped.
        var c = Cortar(codigo.Trim(), 60);
        if (string.IsNullOrEmpty(c)) return;
        // A null price leaves the stored one in place through COALESCE, and every repeat reopens
        // the code.
        db.Database.ExecuteSql($"""
            INSERT INTO codigos_nao_encontrados (codigo, vezes, ultimo_em, origem, preco_praticado)
            VALUES ({c}, 1, {DateTime.UtcNow}, {origem}, {precoPraticado})
            ON CONFLICT (codigo) DO UPDATE
               SET vezes = codigos_nao_encontrados.vezes + 1, ultimo_em = EXCLUDED.ultimo_em, origem = EXCLUDED.origem,
                   preco_praticado = COALESCE(EXCLUDED.preco_praticado, codigos_nao_encontrados.preco_praticado), resolvido_em = NULL
            """);
    }

    /// <summary>Chamado de mesa aberto só se ainda não houver um pendente do mesmo tipo.</summary>
    internal static void Chamado(AppDbContext db, int mesaId, TipoChamado tipo) =>
        db.Database.ExecuteSql($"INSERT INTO chamados_mesa (mesa_id, tipo, criado_em) VALUES ({mesaId}, {(short)tipo}, {DateTime.UtcNow}) ON CONFLICT (mesa_id, tipo) WHERE concluido_em IS NULL DO NOTHING");

    /// <summary>Trunca um campo externo no tamanho máximo da coluna.</summary>
    private static string? Cortar(string? s, int max) => s is null || s.Length <= max ? s : s[..max];
}
