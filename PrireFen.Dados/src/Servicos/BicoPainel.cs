using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public record BicoPainel(
    Bico Bico,
    AbastecimentoInfo? Ultimo,
    int Pendentes,
    decimal PendentesValor,
    decimal LitrosHoje,
    decimal ValorHoje)
{
    /// <summary>
    /// Without a tank or product, the name is empty, the price zero and the unit "L".
    /// </summary>
    public string Combustivel => Bico.Tanque?.Produto?.Nome ?? "";

    public decimal Preco => Bico.Tanque?.Produto?.PrecoVenda ?? 0;

    public string Unidade => Bico.Tanque?.Produto?.Unidade ?? "L";

    /// <summary>O último abastecimento do bico enquanto ainda espera cobrança; nulo se já foi cobrado.</summary>
    public AbastecimentoInfo? Venda => Ultimo is { Status: StatusAbastecimento.Pendente } ? Ultimo : null;
}
