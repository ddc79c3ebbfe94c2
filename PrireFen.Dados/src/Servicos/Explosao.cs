/*
 * Breaks one sold item, plus its stock-consuming complements, down to the leaf products that leave
 * stock, and splits the item's total value among them. Composition trees are loaded level by level
 * into a memo tied to each AppDbContext. IdsEnvolvidos fills that memo and returns every product
 * id in the trees so the caller can lock them first. Explodir then sums leaf quantities
 * recursively and needs each leaf to be in the locked dictionary; otherwise it throws.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Abre a composição de um item vendido (e dos complementos que consomem estoque) até as partes que saem do estoque, repartindo o valor do item entre elas.
internal static class Explosao
{
    private sealed record Parte(int ProdutoId, decimal PorUnidade);

    /// <summary>
    /// Caps both the number of loading rounds in Carregar and the path depth in Abrir, where a path
    /// longer than 12 is reported as a self-reference.
    /// </summary>
    private const int Niveis = 12;
    /// <summary>
    /// The memo lives exactly as long as its context and does not keep the context alive.
    /// </summary>
    private static readonly ConditionalWeakTable<AppDbContext, Memoria> Memorias = [];

    private sealed class LinhaComposicao
    {
        public int ProdutoId { get; init; }
        public int ParteId { get; init; }
        public decimal PorUnidade { get; init; }
    }

    private sealed class Memoria
    {
        /// <summary>
        /// An empty list means the product was loaded and has no parts, which is different from a
        /// missing key, meaning not loaded yet.
        /// </summary>
        public Dictionary<int, List<Parte>> Partes { get; } = [];

        public Dictionary<int, (int Opcional, decimal Por)> Opcoes { get; } = [];
    }

    internal static IReadOnlyList<ComponenteExplodido> Explodir(AppDbContext db, IReadOnlyDictionary<int, Produto> travados, Produto p, decimal quantidade, decimal total, IReadOnlyList<PedidoItemComplemento> complementos)
    {
        var memoria = Memorias.GetOrCreateValue(db);
        var todos = new HashSet<int> { p.Id };
        todos.UnionWith(complementos.Where(Consome).Select(c => c.ProdutoId!.Value));
        if (todos.Any(i => !memoria.Partes.ContainsKey(i))) Carregar(db, memoria, todos);

        var soma = new SortedDictionary<int, decimal>();
        // Whether the item itself is composite decides, in Valores, whether the item keeps a
        // weight of its own.
        var composto = memoria.Partes[p.Id].Count > 0;
        if (composto) Abrir(memoria, travados, p.Id, quantidade, soma, [], p);
        foreach (var c in complementos.Where(Consome))
        {
            // Complement consumption scales with the item quantity, e.g. 0.2 × 2 × 0.5 × 3 items =
            // 0.6 units.
            var need = c.QuantidadeConsumo * c.Quantidade * c.Fracao * quantidade;
            if (memoria.Partes[c.ProdutoId!.Value].Count > 0) Abrir(memoria, travados, c.ProdutoId.Value, need, soma, [], p);
            else soma[c.ProdutoId.Value] = soma.GetValueOrDefault(c.ProdutoId.Value) + need;
        }
        // Quantities are rounded to 4 places and zeros dropped; Obter throws if any leaf was not
        // locked beforehand.
        var linhas = soma.Select(x => (produto: Obter(travados, x.Key, p), quantidade: Math.Round(x.Value, 4))).Where(x => x.quantidade > 0).ToList();
        if (linhas.Count == 0) return [];

        // Sempre pelo MESMO critério do pedido, para a soma dos pedaços bater ao centavo com o que o balcão mostrou.
        var pesos = Valores(p => p.PrecoVenda, p.PrecoVenda);
        // Weights fall back from sale price to cost and then to equal weights, so Ratear never
        // receives an all-zero set.
        if (pesos.Sum() <= 0) pesos = Valores(p => p.PrecoCusto, p.PrecoCusto);
        if (pesos.Sum() <= 0) pesos = Valores(_ => 1, 1);
        // Shares line up with linhas by index; for a non-composite item the extra last share is
        // its own and is not returned as a component.
        var valores = CalculoPedido.Ratear(total, pesos);

        decimal[] Valores(Func<Produto, decimal> valor, decimal proprio)
        {
            var lista = new List<decimal>();
            lista.AddRange(linhas.Select(l => valor(l.produto) * l.quantidade));
            lista.AddRange(composto ? Array.Empty<decimal>() : [proprio * quantidade]);
            return [.. lista];
        }

        return linhas.Select((l, i) => new ComponenteExplodido(l.produto.Id, l.quantidade, l.produto.PrecoCusto, valores[i])).ToList();
    }

    /// <summary>
    /// Todos os produtos que a operação toca: os informados, os complementos que consomem estoque e as
    /// partes das composições em qualquer nível, para travar tudo de uma vez antes de ler o saldo. As
    /// composições ficam na memória do contexto, que a explosão usa depois.
    /// </summary>
    internal static HashSet<int> IdsEnvolvidos(AppDbContext db, IEnumerable<int> produtos, IReadOnlyList<PedidoItemComplemento> complementos)
    {
        var memoria = Memorias.GetOrCreateValue(db);
        var todos = produtos.ToHashSet();
        todos.UnionWith(complementos.Where(Consome).Select(c => c.ProdutoId!.Value));
        Carregar(db, memoria, todos);
        // Composições já carregadas antes neste contexto não voltam ao banco: a árvore é percorrida aqui.
        var fila = new Queue<int>(todos);
        // Breadth-first walk over the memo, so parts loaded by an earlier call in this context are
        // still collected.
        while (fila.Count > 0)
            foreach (var parte in memoria.Partes.GetValueOrDefault(fila.Dequeue()) ?? [])
                if (todos.Add(parte.ProdutoId)) fila.Enqueue(parte.ProdutoId);
        return todos;
    }

    private static void Carregar(AppDbContext db, Memoria memoria, HashSet<int> todos)
    {
        for (var nivel = 0; nivel < Niveis; nivel++)
        {
            // Only ids not yet in the memo are queried, sorted so each round sends the same
            // ordered array.
            var ids = todos.Where(i => !memoria.Partes.ContainsKey(i)).OrderBy(i => i).ToArray();
            if (ids.Length == 0) break;
            // Rows come from fixed compositions and from formula recipes. A recipe part per unit
            // is quantity × correction factor ÷ (yield × (1 − loss/100)), with loss applied only
            // between 0 and 100: 0.5 × 1.1 ÷ (2 × 0.9) ≈ 0.3056.
            foreach (var grupo in db.Database.SqlQuery<LinhaComposicao>($"""
                SELECT c.produto_id, c.componente_id AS parte_id, c.quantidade AS por_unidade
                  FROM produto_componentes c JOIN produtos p ON p.id = c.produto_id AND p.tipo = {(short)TipoProduto.Composicao}
                 WHERE c.produto_id = ANY({ids})
                UNION ALL
                SELECT r.produto_id, i.insumo_id,
                       i.quantidade * i.fator_correcao
                       / (r.rendimento * CASE WHEN r.perda_percentual > 0 AND r.perda_percentual < 100 THEN 1 - r.perda_percentual / 100 ELSE 1 END)
                  FROM receitas r JOIN produtos p ON p.id = r.produto_id AND p.composicao = {(short)ModoComposicao.Formula}
                  JOIN receita_itens i ON i.receita_id = r.id
                 WHERE r.produto_id = ANY({ids})
                """).ToList().GroupBy(l => l.ProdutoId))
                memoria.Partes[grupo.Key] = [.. grupo.Select(x => new Parte(x.ParteId, x.PorUnidade)).OrderBy(x => x.ProdutoId)];
            // Ids with no rows get an empty list, so they are never queried again.
            foreach (var id in ids) memoria.Partes.TryAdd(id, []);
            // New part ids join the set so the next round loads their own compositions.
            foreach (var parte in ids.SelectMany(i => memoria.Partes[i])) todos.Add(parte.ProdutoId);
        }
    }

    /// <summary>
    /// Price-only complement groups and any zero quantity, count or fraction consume no stock.
    /// </summary>
    private static bool Consome(PedidoItemComplemento c) =>
        c.ProdutoId.HasValue && c.QuantidadeConsumo > 0 && c.Quantidade > 0 && c.Fracao > 0 && c.Tipo != TipoGrupoComplemento.Preco;

    private static void Abrir(Memoria memoria, IReadOnlyDictionary<int, Produto> travados, int produtoId, decimal quantidade, SortedDictionary<int, decimal> soma, HashSet<int> caminho, Produto raiz)
    {
        // A product already on the current path means a cycle.
        if (!caminho.Add(produtoId) || caminho.Count > Niveis)
            throw new RegraNegocioException($"A composição de \"{raiz.Nome}\" faz referência a ela mesma. Corrija o cadastro.");
        foreach (var parte in memoria.Partes.GetValueOrDefault(produtoId) ?? [])
        {
            var need = quantidade * parte.PorUnidade;
            if (memoria.Partes.TryGetValue(parte.ProdutoId, out var filhos) && filhos.Count > 0) Abrir(memoria, travados, parte.ProdutoId, need, soma, caminho, raiz);
            else soma[parte.ProdutoId] = soma.GetValueOrDefault(parte.ProdutoId) + need;
        }
        // Leaving the path lets two branches share the same subcomponent without being taken for a
        // cycle.
        caminho.Remove(produtoId);
    }

    private static Produto Obter(IReadOnlyDictionary<int, Produto> travados, int id, Produto raiz)
    {
        if (!travados.TryGetValue(id, out var p))
            throw new RegraNegocioException($"A composição de \"{raiz.Nome}\" mudou durante a operação. Nada foi gravado: tente novamente.");
        return p;
    }
}
