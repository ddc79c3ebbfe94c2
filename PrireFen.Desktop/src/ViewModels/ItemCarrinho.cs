using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Uma linha do carrinho. Separada do produto para que mudar a quantidade da linha não mexa no cadastro do produto.
/// </summary>
public partial class ItemCarrinho : ObservableObject
{
    /// <summary>O produto que esta linha vende.</summary>
    public required Produto Produto { get; init; }

    /// <summary><c>null</c> = não vendeu em embalagem nenhuma, vale o preço e a unidade do produto.</summary>
    public ProdutoCodigo? Embalagem { get; init; }

    /// <summary>De quanto em quanto a quantidade aumenta por clique.</summary>
    public decimal Passo => Embalagem?.Fator ?? 1m;

    /// <summary>
    /// Total is computed, so a change here also raises Total's change notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total))]
    private decimal _quantidade;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total))]
    private decimal _precoUnitario;

    /// <summary>Valor impresso no código da etiqueta: na venda, cada unidade sai com ele como total cravado, sem recalcular pelo preço.</summary>
    public decimal? ValorImpresso { get; init; }

    /// <summary>Valor fixo da linha — etiqueta por peso, por exemplo, paga o que vai na etiqueta.</summary>
    public decimal? TotalFixo { get; init; }

    /// <summary>
    /// TotalFixo takes precedence over quantity times price. Otherwise the result is rounded to
    /// cents, e.g. 0.750 × 12.99 = 9.7425 → 9.74.
    /// </summary>
    public decimal Total => TotalFixo ?? Math.Round(Quantidade * PrecoUnitario, 2);

    /// <summary>O que aparece no lugar do nome do produto, quando definido.</summary>
    public string? DescricaoFixa { get; init; }

    /// <summary>Linha que não sai de produto nenhum cadastrado — "Item avulso" em comanda e venda.</summary>
    public bool Avulso { get; init; }

    /// <summary>O que o operador escreveu nessa linha, não o nome cadastrado "Item avulso".</summary>
    public string? DescricaoAvulsa { get; init; }

    public string Descricao => DescricaoFixa ?? Produto.Nome;

    /// <summary>Liga a linha de volta ao item da comanda. <c>null</c> = não veio de nenhuma comanda.</summary>
    public int? PedidoItemId { get; init; }

    /// <summary>Liga a linha ao abastecimento da bomba. <c>null</c> = não veio de bomba nenhuma.</summary>
    public int? AbastecimentoId { get; init; }

    /// <summary>A linha veio de uma comanda ou de um abastecimento: o preço e a quantidade são os de lá.</summary>
    public bool DaOrigem => PedidoItemId != null || AbastecimentoId != null;

    /// <summary>Etiqueta de rebaixa lida no código; o desconto dela entra no preço da venda.</summary>
    public int? EtiquetaRebaixaId { get; init; }

    /// <summary>Por peso, e a quantidade veio da balança.</summary>
    public bool Pesado { get; init; }

    /// <summary>A quantidade vem travada — consertar tem que voltar na origem, não na conferência. <see cref="TotalFixo"/> trava
    /// porque o valor da etiqueta já saiu impresso.</summary>
    public bool QuantidadeTravada => DaOrigem || TotalFixo != null || Pesado;

    /// <summary>De onde a linha veio, para mostrar ao lado dela; <c>null</c> = digitada no caixa.</summary>
    public string? Etiqueta => PedidoItemId != null ? "comanda"
        : AbastecimentoId != null ? "bomba"
        : TotalFixo != null ? "etiqueta"
        : Pesado ? "balança"
        : null;

    /// <summary>
    /// Converte a linha nos itens da venda. Avulso vira uma linha com a descrição digitada; etiqueta com valor impresso vira uma
    /// linha por unidade, cada uma com o valor impresso; o resto vira uma linha só, com a embalagem quando houver.
    /// </summary>
    public IEnumerable<ItemVenda> ParaVenda()
    {
        // Checked first, so an avulso line always keeps the typed description, whatever else is
        // set.
        if (Avulso)
        {
            return [ItemAvulso.Linha(Produto.Id, DescricaoAvulsa, PrecoUnitario, Quantidade)];
        }

        if (ValorImpresso != null)
        {
            // Uma etiqueta por preço fixo → 1 linha por etiqueta, cada uma com o total cravado em cima do valor impresso
            // (multiplicar e dividir de volta não arredonda igual).
            var impresso = ValorImpresso.Value;
            // The cast truncates: a quantity of 3 gives three lines of 1 each, 2.5 gives two, and
            // 0 gives none.
            return Enumerable.Range(0, (int)Quantidade).Select(_ => new ItemVenda(Produto.Id, 1m) { TotalFixo = impresso });
        }

        // QuantidadeEmbalagem counts packages, e.g. 24 units with a factor of 12 → 2. It is
        // rounded to 4 decimals and stays null when no package was used.
        return [new ItemVenda(Produto.Id, Quantidade) { TotalFixo = TotalFixo, CodigoId = Embalagem?.Id, EtiquetaRebaixaId = EtiquetaRebaixaId, QuantidadeEmbalagem = Embalagem is { } emb ? Math.Round(Quantidade / emb.Fator, 4) : null }];
    }
}
