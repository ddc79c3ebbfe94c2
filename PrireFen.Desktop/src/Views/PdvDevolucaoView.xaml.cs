/*
 * Holds one returnable sale item with its typed quantity and the refund derived from that
 * quantity.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>Item da venda na grade de devolução, com a quantidade digitada e o valor a devolver.</summary>
public partial class LinhaDevolucao : ObservableObject
{
    public required ItemDevolvivel Item { get; init; }
    public required decimal Fator { get; init; }
    public Action? Mudou { get; set; }

    public bool PodeDevolver => Item.Disponivel > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Valor), nameof(QuantidadeValor))]
    private string _quantidade = "";

    [ObservableProperty] private bool _voltaEstoque = true;

    public decimal? QuantidadeValor => Numero.TentarLer(Quantidade, out var q) ? q : null;

    /// <summary>
    /// Stays zero unless the text parses to more than zero and at most Disponivel; with 3
    /// available, "5" gives 0.
    /// </summary>
    public decimal Valor => QuantidadeValor is { } q && q > 0 && q <= Item.Disponivel
        ? DevolucaoServico.CalcularValor(Item, q, Fator)
        : 0m;

    /// <summary>
    /// Mudou lets the owner react to each quantity edit.
    /// </summary>
    partial void OnQuantidadeChanged(string value) => Mudou?.Invoke();
}
