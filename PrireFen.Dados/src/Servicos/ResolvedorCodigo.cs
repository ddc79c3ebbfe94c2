using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Classifica a linha lida: código interno de caixa, produto, número de série,
/// etiqueta de rebaixa ou etiqueta de balança.
/// </summary>
public static partial class ResolvedorCodigo
{
    /// <summary>Maior comprimento considerado nas variantes com zeros à esquerda.</summary>
    private const int MaiorCodigo = 14;

    /// <summary>Lê direto do banco.</summary>
    public static LeituraCodigo? Ler(AppDbContext db, string? texto)
    {
        var t = (texto ?? "").Trim();
        // Empty, blank or over 60 characters gives a Nenhum reading, never null.
        if (t.Length == 0 || t.Length > 60) return Nada;

        // Código interno de caixa: reconhecido antes de qualquer consulta a produtos.
        if (CodigoInterno.TentarLer(t, out var codigoCaixa))
            return new(TipoLeitura.Interno, null, 0, null, null, null, null, codigoCaixa);

        // 1) Código EXATO, como digitado e em maiúsculas.
        var exato = Exato(db, t);
        if (exato != null) return exato;

        // 2) NÚMERO DE SÉRIE, antes das variantes com zeros à esquerda.
        var serie = Serie(db, t);
        // Checked before the zero-padded variants, so an all-digit serial number is not taken as a
        // padded product code.
        if (serie != null) return serie;

        // Zero-padded variants and label parsing apply only to ASCII digits.
        var soDigitos = t.All(char.IsAsciiDigit);
        if (soDigitos)
        {
            // 3) ZERO À ESQUERDA: o número sem zeros, completado até 14 dígitos.
            var zero = SemZeros(db, t);
            if (zero != null) return zero;
        }

        // 4) EAN-13 com dígito verificador válido: rebaixa ou balança.
        if (soDigitos && t.Length == 13 && EtiquetaBalanca.DigitoValido(t))
        {
            // Rebaixa primeiro: prefixo 25.
            if (t.StartsWith("25", StringComparison.Ordinal)) { var rebaixa = Rebaixa(db, t); if (rebaixa != null) return rebaixa; }

            // Reached when the prefix is not 25 or no markdown label matched.
            var balanca = Balanca(db, t);
            if (balanca != null) return balanca;
        }

        return Nada;
    }

    /// <summary>Abre o próprio contexto.</summary>
    public static LeituraCodigo? Ler(string? texto)
    {
        // The context is disposed once the reading is built.
        using var db = Banco.Criar();
        return Ler(db, texto);
    }

    private static LeituraCodigo Nada => new(TipoLeitura.Nenhum, null, 0, null, null, null, null);

    // ------------------------------------------------------------------ códigos exatos

    // Duas variantes de caixa: como digitado e em maiúsculas.
    private static LeituraCodigo? Exato(AppDbContext db, string t)
    {
        var u = t.ToUpperInvariant();
        // When the text has no lowercase letters, only one variant is searched.
        return Montar(db, Procurar(db, u == t ? [t] : [t, u]));
    }

    // ------------------------------------------------------------------ zero à esquerda

    private static LeituraCodigo? SemZeros(AppDbContext db, string t)
        => Montar(db, Procurar(db, Variantes(t)));

    /// <summary>
    /// O número sem zeros à esquerda e depois todos os comprimentos até 14,
    /// completados com zeros.
    /// </summary>
    private static string[] Variantes(string digitos)
    {
        // Example: "00123" gives "123", "0123", and so on up to 14 digits, which is 12 codes. All
        // zeros or more than 14 significant digits gives none, and no query runs.
        var semZeros = digitos.TrimStart('0');
        if (semZeros.Length is > MaiorCodigo or 0) return [];   // maior que 14, ou todo zero
        return Enumerable.Range(semZeros.Length, MaiorCodigo - semZeros.Length + 1).Select(n => semZeros.PadLeft(n, '0')).ToArray();
    }

    /// <summary>
    /// No codes means no query. Ordem 1 is the product code, 2 the barcode, 3 an additional code,
    /// and 4 an additional code of type 4 or 5.
    /// </summary>
    private static List<Achado> Procurar(AppDbContext db, string[] codigos)
    {
        // Três ramos: código e código de barras do produto, e os códigos adicionais
        // (tipos 4 e 5 com a prioridade mais baixa; tipo 6 fica de fora).
        return codigos.Length == 0 ? [] : db.Database.SqlQuery<Achado>(
            $"""
            SELECT p.id AS produto_id, NULL::int AS codigo_id, 1 AS ordem, length(p.codigo) AS tamanho
              FROM produtos p WHERE p.codigo = ANY({codigos}) AND p.ativo
            UNION ALL
            SELECT p.id, NULL::int, 2, length(p.codigo_barras) FROM produtos p WHERE p.codigo_barras = ANY({codigos}) AND p.ativo
            UNION ALL
            SELECT c.produto_id, c.id, CASE WHEN c.tipo IN (4, 5) THEN 4 ELSE 3 END, length(c.codigo)
              FROM produto_codigos c JOIN produtos p ON p.id = c.produto_id AND p.ativo
             WHERE c.codigo = ANY({codigos}) AND c.ativo AND c.tipo <> 6
            """).ToList();
    }

    /// <summary>
    /// Filled from the query's columns, so the SELECT and these properties must stay in step.
    /// </summary>
    private sealed class Achado
    {
        public int ProdutoId { get; init; }
        public int? CodigoId { get; init; }
        public int Ordem { get; init; }
        public int Tamanho { get; init; }
    }

    /// <summary>
    /// Achado -> leitura. Vence a menor ordem, depois o código mais curto, depois o
    /// produto de menor Id.
    /// </summary>
    private static LeituraCodigo? Montar(AppDbContext db, List<Achado> achados)
    {
        if (achados.Count == 0) return null;

        // O item de VENDA AVULSA não é resultado de leitura.
        var avulso = ItemAvulso.ProdutoId(db);
        // A list emptied by dropping the loose-sale item yields no reading.
        if (avulso != null && achados.RemoveAll(a => a.ProdutoId == avulso) > 0 && achados.Count == 0)
            return null;

        // Example: Ordem 2 beats Ordem 3. Between two Ordem 1 hits, length 6 beats 8, and on a tie
        // the lower ProdutoId wins.
        var a = achados.OrderBy(x => x.Ordem).ThenBy(x => x.Tamanho).ThenBy(x => x.ProdutoId).First();

        // Na ordem mais baixa, código que aponta para mais de um produto é ambíguo.
        if (a.Ordem == 4 && achados.Select(x => x.ProdutoId).Distinct().Count() > 1)
            return null;

        // Inactive products yield null here.
        var p = Produto(db, a.ProdutoId);
        if (p == null) return null;

        // Produto pai: volta preenchido, sem quantidade.
        if (p.Tipo == TipoProduto.GradePai) return new(TipoLeitura.Pai, p, 0, null, null, null, null);

        // A hit on the product's own code or barcode reads as one unit.
        var cid = a.CodigoId;
        if (cid == null) return new(TipoLeitura.Produto, p, 1, null, null, null, null);
        var c = db.ProdutoCodigos.AsNoTracking().FirstOrDefault(c => c.Id == cid);
        if (c == null) return new(TipoLeitura.Produto, p, 1, null, null, null, null);
        // An internal box code or a factor other than 1 is a pack, and its Fator becomes the
        // quantity.
        return c.Tipo == TipoCodigoProduto.CaixaInterno || c.Fator != 1
            ? new(TipoLeitura.Embalagem, p, c.Fator, c, null, null, null)
            : new(TipoLeitura.Produto, p, 1, c, null, null, null);
    }

    /// <summary>
    /// Número de SÉRIE: match EXATO no número, como digitado ou em maiúsculas.
    /// </summary>
    private static LeituraCodigo? Serie(AppDbContext db, string t)
    {
        // Número de série tem ao menos 4 caracteres.
        if (t.Length < 4) return null;

        var u = t.ToUpperInvariant();
        // At most 20 rows are read. A single row is accepted whatever its status.
        var ativas = db.ProdutoSeries.AsNoTracking().Where(s => s.Numero == t || s.Numero == u).Take(20).ToList();

        // Mais de uma linha com o mesmo número: decide pelo status.
        if (ativas.Count > 1)
            ativas = ativas.Where(s => s.Status is StatusSerie.EmEstoque or StatusSerie.Comprado).ToList();
        // No match, or still several after filtering, falls through to the next steps.
        if (ativas.Count != 1) return null;

        var p = Produto(db, ativas[0].ProdutoId);

        // Returns the stored number, which can differ in case from what was typed.
        return p == null ? null : new(TipoLeitura.Serie, p, 1, null, null, null, ativas[0].Numero);
    }

    // ------------------------------------------------------------------ etiqueta de balança

    /// <summary>
    /// Etiqueta de desconto por validade. Sem etiqueta ou sem produto ativo: null.
    /// Etiqueta vencida, inativa ou esgotada: lança.
    /// </summary>
    private static LeituraCodigo? Rebaixa(AppDbContext db, string t)
    {
        var e = db.EtiquetasRebaixa.AsNoTracking().FirstOrDefault(x => x.Codigo == t);
        if (e == null) return null;

        // The product is checked before validity, so an inactive product gives null instead of an
        // error.
        var p = Produto(db, e.ProdutoId);
        if (p == null) return null;

        // Compared with the local date, so the ValidaAte day itself is still valid.
        if (!e.Ativa || e.ValidaAte < DateOnly.FromDateTime(DateTime.Today))
            throw new RegraNegocioException($"O desconto por validade de \"{p.Nome}\" não vale mais.");

        if (e.QuantidadeUsada >= e.Quantidade)
            throw new RegraNegocioException($"As etiquetas de desconto por validade de \"{p.Nome}\" já foram todas usadas.");

        return new(TipoLeitura.Rebaixa, p, 1, null, null, e, null);
    }

    /// <summary>
    /// Etiqueta de balança: por peso ou por preço, conforme a configuração do PDV.
    /// </summary>
    private static LeituraCodigo? Balanca(AppDbContext db, string t)
    {
        var cfg = EtiquetaBalanca.Prefixos(db);
        EtiquetaBalanca.TentarLer(t, out var cod, out var bruto);

        // Com prefixos configurados, vale só o prefixo. Sem eles, prefixo padrão ou
        // produto pesável com o próprio código.
        var p = ProdutoBalanca(db, cod);
        // With configured prefixes, only the first two digits decide. Otherwise a default prefix
        // is enough, or the embedded code must equal an existing sellable-by-weight product's
        // Codigo.
        if (cfg.Aceita is { } set
                ? !set.Contains(t[..2])
                : !EtiquetaBalanca.PrefixosPadrao.Contains(t[..2]) && (p == null || p.Codigo != cod || !Pesavel(p)))
            return null;

        // Once the label is accepted, a missing product is an error rather than a fall-through.
        if (p == null)
            throw new RegraNegocioException($"Etiqueta de balança: nenhum produto ativo com o código {cod}.");

        if (PdvRegras.Ler(db).ModoEtiqueta == ModoEtiquetaBalanca.Peso)
        {
            // Grams to kilograms: 1234 becomes 1.234.
            var peso = Math.Round(bruto / 1000m, 3);
            if (peso <= 0) throw new RegraNegocioException("Etiqueta de balança com peso zero.");
            return new(TipoLeitura.BalancaPeso, p, peso, null, null, null, null);
        }

        // Cents to currency: 1250 becomes 12.50.
        var valor = Math.Round(bruto / 100m, 2);
        if (valor <= 0) throw new RegraNegocioException("Etiqueta de balança com valor zero.");

        // Preço em produto de UNIDADE: o valor é do item e a quantidade volta a 1.
        if (!Pesavel(p)) return new(TipoLeitura.BalancaPreco, p, 1, null, valor, null, null);

        // GUARDA antes da divisão: KG cadastrado com preço 0 não pode virar DivideByZero.
        if (p.PrecoVenda <= 0) throw new RegraNegocioException($"\"{p.Nome}\" está sem preço de venda por quilo.");
        // Example: 12.50 / 49.90 = 0.2505 rounds to 0.251. A result under 0.001 is raised to
        // 0.001, so it is never zero.
        var q = Math.Round(valor / p.PrecoVenda, 3);
        if (q < 0.001m) q = 0.001m;
        return new(TipoLeitura.BalancaPreco, p, q, null, valor, null, null);
    }

    /// <summary>
    /// Produto ativo da etiqueta de balança pelo código do item (os 5 dígitos da etiqueta): o código
    /// exato primeiro, depois o mesmo número com outros zeros à esquerda ("00123" acha "123").
    /// O item de venda avulsa não é resultado de leitura.
    /// </summary>
    internal static Produto? ProdutoBalanca(AppDbContext db, string codigo)
    {
        if (codigo.Length == 0) return null;
        var candidatos = codigo.All(char.IsAsciiDigit) ? Variantes(codigo).Append(codigo).Distinct().ToArray() : [codigo];
        var avulso = ItemAvulso.ProdutoId(db);
        return db.Produtos.AsNoTracking().Include(p => p.Categoria)
            .Where(p => p.Ativo && candidatos.Contains(p.Codigo) && p.Id != avulso)
            .OrderBy(p => p.Codigo == codigo ? 0 : 1).ThenBy(p => p.Codigo.Length).ThenBy(p => p.Id)
            .FirstOrDefault();
    }

    /// <summary>Produto vendido por peso: marcado como pesável ou com unidade KG ou G.</summary>
    internal static bool Pesavel(Produto p) => p.Pesavel || p.Unidade is "KG" or "G";

    /// <summary>
    /// Only active products, with Categoria loaded.
    /// </summary>
    private static Produto? Produto(AppDbContext db, int id)
        => db.Produtos.AsNoTracking().Include(p => p.Categoria).FirstOrDefault(p => p.Id == id && p.Ativo);
}
