using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Um item pedido: o produto e o quanto. Quantidade e decimal porque kg e m e m2 quebram no
/// meio, a casa que nao cabe em inteiro. PrecoInformado e o preco que veio do formulario;
/// Desconto e o desconto do item.
/// </summary>
public sealed record ItemDocumento(
    int ProdutoId,
    decimal Quantidade,
    decimal? PrecoInformado = null,
    decimal Desconto = 0m,
    int? CodigoId = null,
    int? VendedorId = null,
    string? Observacao = null,
    string? ExtraJson = null);

/// <summary>
/// Um documento novo, tudo que o formulario manda: a chave, o tipo, o usuario e os itens,
/// mais os dados opcionais de cliente, precos, prazos e observacoes.
/// </summary>
public sealed record DocumentoNovo(
    Guid Chave,
    TipoDocumento Tipo,
    int UsuarioId,
    IReadOnlyList<ItemDocumento> Itens)
{
    public int? ClienteId { get; init; }
    public string? ClienteNome { get; init; }
    public string? Telefone { get; init; }
    public int? VendedorId { get; init; }
    public int? TabelaPrecoId { get; init; }
    /// <summary>
    /// Desconto and Frete are not nullable, so an unset value arrives as zero and cannot be told
    /// apart from an explicit zero.
    /// </summary>
    public decimal Desconto { get; init; }
    public decimal Frete { get; init; }
    public DateOnly? ValidoAte { get; init; }
    public DateOnly? DevolverAte { get; init; }
    public string? Condicao { get; init; }
    public string? Observacao { get; init; }
    /// <summary>
    /// Terminal is never null: when not set it stays an empty string, while the other optional
    /// fields stay null.
    /// </summary>
    public string Terminal { get; init; } = "";
}
