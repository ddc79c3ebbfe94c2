/*
 * Wraps menu items and categories for a kiosk screen, attaching initials and a color pair derived
 * from each name by TotemCores and formatting prices as "R$ " plus Numero.Moeda. TotemItemCarrinho
 * is an observable cart line whose product and quantity changes also raise notifications for the
 * totals and texts computed from them, so bound views refresh.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>Um item do cardápio, já com as cores do prato.</summary>
public class TotemProduto
{
    /// <summary>
    /// Initials and colors are computed once here from the name, not on each read.
    /// </summary>
    public TotemProduto(ItemCardapioTotem item)
    {
        Item = item;
        Iniciais = TotemCores.Iniciais(item.Nome);
        (CorForte, CorSuave) = TotemCores.Para(item.Nome);
    }

    public ItemCardapioTotem Item { get; }
    public int Id => Item.Id;
    public string Nome => Item.Nome;
    /// <summary>Indica um nome com mais de 40 caracteres.</summary>
    public bool NomeComprido => Item.Nome.Length > 40;
    public string Categoria => Item.Categoria;
    public decimal Preco => Item.Preco;
    public string PrecoTexto => "R$ " + Numero.Moeda(Item.Preco);
    public string Iniciais { get; }
    public SolidColorBrush CorForte { get; }
    public SolidColorBrush CorSuave { get; }
}

/// <summary>Um botão de categoria, com a contagem e a cor do prato.</summary>
public class TotemCategoria
{
    public string Nome { get; init; } = "";
    /// <summary>null representa "Todos, os itens de todas as categorias".</summary>
    public int? Id { get; init; }
    public int Quantidade { get; init; }
    public bool Todas { get; init; }

    /// <summary>
    /// The "all" button gets empty initials, though its color still comes from Nome.
    /// </summary>
    public string Iniciais => Todas ? "" : TotemCores.Iniciais(Nome);
    /// <summary>
    /// Only the Fundo part of the returned color pair is used.
    /// </summary>
    public SolidColorBrush CorForte => TotemCores.Para(Nome).Fundo;
    public string QuantidadeTexto => Quantidade == 1 ? "1 item" : $"{Quantidade} itens";
}

/// <summary>O espelho da lista desenhada no carrinho.</summary>
public partial class TotemItemCarrinho : ObservableObject
{
    public TotemItemCarrinho(TotemProduto produto, int quantidade, string observacao)
    {
        _produto = produto;
        _quantidade = quantidade;
        // Blank or whitespace-only notes become null; others are stored trimmed.
        Observacao = string.IsNullOrWhiteSpace(observacao) ? null : observacao.Trim();
    }

    public string? Observacao { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(TotalTexto))]
    private TotemProduto _produto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Total), nameof(TotalTexto), nameof(QuantidadeTexto), nameof(PodeDiminuir))]
    private int _quantidade;

    /// <summary>
    /// Midpoints round away from zero: 3 × 2.335 = 7.005 gives 7.01, not 7.00.
    /// </summary>
    public decimal Total => Math.Round(Quantidade * Produto.Preco, 2, MidpointRounding.AwayFromZero);
    public string TotalTexto => "R$ " + Numero.Moeda(Total);
    public string QuantidadeTexto => $"{Quantidade}×";
    /// <summary>
    /// Quantity 1 gives false, so the line cannot be decreased below one.
    /// </summary>
    public bool PodeDiminuir => Quantidade > 1;
}
