using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Item do cardápio exibido no totem de autoatendimento.</summary>
public record ItemCardapioTotem(
    int Id, string Codigo, string CodigoBarras, string Nome,
    string Unidade, decimal Preco, int? CategoriaId, string Categoria,
    SetorPreparo Setor);

/// <summary>
/// Quantidade is a decimal, not an int. Observacao and PrecoExibido stay null unless the caller
/// supplies them.
/// </summary>
public record ItemPedidoTotem(
    int ProdutoId, decimal Quantidade, string Observacao = null,
    decimal? PrecoExibido = null);

/// <summary>
/// O preço de um produto mudou entre o cardápio e a gravação. Os preços novos
/// vão junto, por id de produto.
/// </summary>
public class PrecoAlteradoException(string mensagem,
    IReadOnlyDictionary<int, decimal> novosPrecos) : RegraNegocioException(mensagem)
{
    public IReadOnlyDictionary<int, decimal> NovosPrecos { get; } = novosPrecos;
}

/// <summary>Linha do cardápio do totem.</summary>
public record ProdutoCardapioTotem(
    int Id, string Codigo, string Nome, string Categoria,
    decimal Preco, bool Pesavel, bool ExibirNoTotem)
{
    /// <summary>
    /// Weighable products are never sellable here, nor are products priced at zero or below.
    /// ExibirNoTotem plays no part in this check.
    /// </summary>
    public bool Vendavel => !Pesavel && Preco > 0;
}

/// <summary>Opções da tela do totem.</summary>
public record ConfigTotem(
    string MensagemBoasVindas, bool PedirNome, bool PerguntarLocal);

public record ResumoTotemHoje(
    int Pedidos, decimal Total, int? UltimaSenha, int ProdutosNoCardapio);

/// <summary>
/// O que o totem abre: o cardápio congelado no início, a configuração exibida e o nome da
/// empresa no topo da tela e no comprovante.
/// </summary>
public record TotemPreparo(
    IReadOnlyList<ItemCardapioTotem> Cardapio, ConfigTotem Config, string Empresa);
