using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Resultado do que o operador escreveu no campo de produto.</summary>
public sealed record ProdutoLocalizado(LeituraCodigo Leitura, IReadOnlyList<Produto> Lista);

/// <summary>
/// Transforma o que o operador escreveu num conjunto de produtos.
/// </summary>
public static class LocalizadorProduto
{
    /// <summary>
    /// Abre o próprio banco: para quem ainda não tem um <see cref="AppDbContext"/> aberto.
    /// </summary>
    public static ProdutoLocalizado Localizar(string texto, UsoLeitura uso, int limite = 50)
    {
        // The context lives only for this call and is disposed on return.
        using var db = Banco.Criar();
        return Localizar(db, texto, uso, limite);
    }

    /// <param name="uso">De onde o operador escreveu: decide se o código lido tem de ser de venda ou
    /// de compra, e se um código de impresso é aceito.</param>
    public static ProdutoLocalizado Localizar(AppDbContext db, string texto, UsoLeitura uso, int limite = 50)
    {
        // Null becomes empty; the resolver and the name search both see the trimmed text.
        var entrada = (texto ?? "").Trim();

        var leitura = ResolvedorCodigo.Ler(db, entrada);

        var codigo = leitura.Codigo;
        // Runs before the switch, so a code not allowed for this use is refused whatever the read
        // type.
        if (codigo != null)
        {
            // Código certo na finalidade errada.
            var permitido = uso == UsoLeitura.Venda ? codigo.Venda : codigo.Compra;
            if (!permitido)
                throw new RegraNegocioException(uso == UsoLeitura.Venda
                    ? $"O código {codigo.Codigo} de \"{leitura.Produto.Nome}\" é só de compra."
                    : $"O código {codigo.Codigo} de \"{leitura.Produto.Nome}\" é só de venda.");
        }

        switch (leitura.Tipo)
        {
            case TipoLeitura.Nenhum:
                return new(leitura, PorNome(db, entrada, uso, limite));

            case TipoLeitura.Pai:
                // Only active children, capped at 500 regardless of limite.
                return new(leitura, (IReadOnlyList<Produto>)db.Produtos
                    .AsNoTracking().Include(p => p.Categoria)
                    .Where(p => p.PaiId == leitura.Produto.Id && p.Ativo)
                    .OrderBy(p => p.Nome).Take(500).ToList());

            case TipoLeitura.Interno:
                // Estoque continua proibido: entrada/saída de um impresso não faz sentido nenhum.
                if (uso == UsoLeitura.Estoque)
                    throw new RegraNegocioException("Este código é de um impresso do sistema (comanda, vale, orçamento...), não de um produto.");
                // Outside stock, an internal printed code is accepted but yields an empty list.
                return new(leitura, Array.Empty<Produto>());

            default:
                return new(leitura, new[] { leitura.Produto });
        }
    }

    /// <summary>
    /// Texto sem código: busca por nome ou código, ativos e que não são composição.
    /// <para>Duas letras casam só o começo; de três para cima o pedaço pode estar em qualquer lugar.
    /// Os que começam pelo texto vêm primeiro.</para>
    /// </summary>
    public static List<Produto> PorNome(AppDbContext db, string texto, UsoLeitura uso, int limite = 50)
    {
        // Backslash is escaped first so the escapes added for % and _ are not doubled. "12345678"
        // returns empty; "1234567" is searched.
        var t = (texto ?? "").Trim();

        // Não vira busca: limite <= 0, menos de duas letras, ou só dígitos a partir de oito — telefone,
        // data e CPF estão nesta faixa e devolveriam produtos por sorte.
        if (limite <= 0 || t.Length < 2 || (t.Length >= 8 && t.All(char.IsAsciiDigit))) return new();

        // Wildcards do LIKE: escapar os literais, senão "F%" abriria a lista inteira.
        var esc = t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        // "H" casa "Heineken".
        var comeco  = esc + "%";
        // Duas letras casam só no começo; de três para cima, em qualquer lugar.
        var padrao  = t.Length == 2 ? comeco : "%" + esc + "%";

        // ILike ignores case, and the same pattern is tried against the product code as well as
        // the name.
        IQueryable<Produto> q = db.Produtos.AsNoTracking().Include(p => p.Categoria).Where(p =>
            p.Ativo && p.Tipo != TipoProduto.Composicao &&
            (EF.Functions.ILike(p.Nome, padrao) || EF.Functions.ILike(p.Codigo, padrao)));

        // Na pesquisa, folha de rosto não aparece.
        if (uso == UsoLeitura.Venda) q = q.Where(p => p.Tipo != TipoProduto.FolhaRosto);

        // Id as the last key keeps equal names in a fixed order, so Take cuts the same rows each
        // time.
        return q
            // Primeiro os que começam pelo texto, depois por nome e id.
            .OrderBy(p => EF.Functions.ILike(p.Nome, comeco) ? 0 : 1)
            .ThenBy(p => p.Nome)
            .ThenBy(p => p.Id)
            .Take(limite).ToList();
    }
}
