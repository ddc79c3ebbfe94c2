using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Produto genérico para os itens cujo cadastro real não precisa ser mantido.
/// A impressão recebe a descrição gravada no item; estoque e custo continuam desligados neste produto.
/// </summary>
public static class ItemAvulso
{
    public const string ChaveProduto = "pdv.item_avulso.produto";
    public const string ChaveTeto = "pdv.item_avulso.teto";

    public const string CodigoReservado = "WC-AVULSO";
    public const string Nome = "ITEM AVULSO";
    public const string DescricaoPadrao = "Item avulso";
    public const int MaxDescricao = 120;
    public const decimal TetoPadrao = 50m;

    /// <summary>Chave do advisory lock que serializa o Garantir.</summary>
    private const long Trava = 6287941343793402703L;

    /// <summary>
    /// Returns null when the setting is missing, is null or names no product. The stored value is
    /// trimmed before matching.
    /// </summary>
    public static int? ProdutoId(AppDbContext db) =>
        db.Produtos.AsNoTracking().Where(p => db.Configuracoes.Any(c => c.Chave == ChaveProduto && c.Valor != null && c.Valor.Trim() == p.Codigo)).Select(p => (int?)p.Id).FirstOrDefault();

    public static int? ProdutoId() { using var db = Banco.Criar(); return ProdutoId(db); }

    /// <summary>
    /// A negative setting becomes 0. With no value read, the default of 50 applies.
    /// </summary>
    public static decimal Teto(AppDbContext db) =>
        Math.Max(0, PdvRegras.LerDecimal(db.Configuracoes.AsNoTracking().Where(c => c.Chave == ChaveTeto).Select(c => c.Valor).FirstOrDefault()) ?? TetoPadrao);

    /// <summary>
    /// Matches WC-AVULSO alone or followed by a 1 to 6 digit suffix, in any letter case.
    /// </summary>
    public static bool CodigoEhReservado(string? codigo) =>
        codigo is not null && Regex.IsMatch(codigo.Trim(), @"^WC-AVULSO(-[0-9]{1,6})?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Garante que o produto do item avulso exista e esteja apontado na configuração, criando-o se preciso.
    /// Devolve o id do produto.
    /// </summary>
    internal static int Garantir(AppDbContext db, int? usuarioId)
    {
        // Opens a transaction only when none is active. Inside a caller's transaction, the commit
        // and the lock release wait for that caller.
        using var transacao = db.Database.CurrentTransaction is null ? db.Database.BeginTransaction() : null;
        // Serializa chamadas concorrentes até o fim da transação.
        db.Database.ExecuteSql($"SELECT pg_advisory_xact_lock({Trava})");

        if (ProdutoId(db) is { } existente)
        {
            transacao?.Commit();
            return existente;
        }

        // Codes that look reserved may belong to ordinary products. Only those passing Nosso are
        // reused, lowest id first.
        var possiveis = db.Produtos.AsNoTracking().Where(p => p.Codigo == CodigoReservado || EF.Functions.Like(p.Codigo, "WC-AVULSO-%")).ToList();
        var produto = possiveis.Where(Nosso).OrderBy(x => x.Id).FirstOrDefault();

        if (produto is null)
        {
            var usados = possiveis.Select(x => x.Codigo.ToUpperInvariant()).ToHashSet();
            var codigo = CodigoReservado;
            // The suffix starts at 2. With WC-AVULSO and WC-AVULSO-2 taken, the new code is
            // WC-AVULSO-3.
            for (var i = 2; usados.Contains(codigo); i++) codigo = $"{CodigoReservado}-{i}";

            produto = new Produto { Codigo = codigo, Nome = Nome, Unidade = "UN", Tipo = TipoProduto.Mercadoria, PoliticaEstoque = PoliticaEstoque.Livre, Composicao = ModoComposicao.Nenhuma, PrecoVenda = 0, PrecoCusto = 0, EstoqueMinimo = 0, Ativo = true };
            db.Produtos.Add(produto);
            Auditoria.Registrar(db, usuarioId, "Item avulso criado", $"Produto {codigo} {Nome} (não controla estoque)", "Desktop");
            db.SaveChanges();
        }

        var parametro = db.Configuracoes.Find(ChaveProduto);
        if (parametro is null) db.Configuracoes.Add(new Configuracao { Chave = ChaveProduto, Valor = produto.Codigo });
        else parametro.Valor = produto.Codigo;

        db.SaveChanges();
        transacao?.Commit();
        return produto.Id;
    }

    /// <summary>
    /// A product with a reserved code but a price, another name or stock control is not taken as
    /// the generic one.
    /// </summary>
    private static bool Nosso(Produto p) =>
        p.Nome == Nome && p.PoliticaEstoque == PoliticaEstoque.Livre && p.Tipo == TipoProduto.Mercadoria && p.PrecoVenda == 0 && p.PrecoCusto == 0;

    /// <summary>Normaliza os espaços da descrição, corta no tamanho máximo e usa um texto padrão se ela vier vazia.</summary>
    public static string Descricao(string? descricao)
    {
        // For example, "  caneta   azul " becomes "caneta azul".
        var texto = Regex.Replace(descricao ?? "", @"\s+", " ").Trim();
        if (texto.Length == 0) return DescricaoPadrao;
        return texto.Length <= MaxDescricao ? texto : texto[..MaxDescricao].TrimEnd();
    }

    /// <summary>O valor avulso fica no item, nunca na tabela de produtos.</summary>
    public static ItemVenda Linha(int produtoId, string? descricao, decimal valor, decimal quantidade)
    {
        if (valor <= 0) throw new RegraNegocioException("Informe o valor do item avulso.");
        if (quantidade <= 0) throw new RegraNegocioException("Há item com quantidade inválida.");
        return new ItemVenda(produtoId, quantidade)
        {
            PrecoInformado = Math.Round(valor, 2),
            DescricaoAvulsa = Descricao(descricao),
        };
    }
}
