using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Estado da tela do totem: cardápio por categorias, carrinho, pedido
/// e tela de resultado.
/// </summary>
public partial class TotemEstado : ObservableObject
{
    /// <summary>Empresa da unidade.</summary>
    [ObservableProperty] private string? _empresa = "Loja Exemplo";
    [ObservableProperty] private string? _mensagem = "Faça seu pedido aqui e pague no caixa.";
    [ObservableProperty] private bool _pedirNome = true;
    [ObservableProperty] private bool _perguntarLocal = true;
    [ObservableProperty] private int _colunas = 3;

    /// <summary>Categoria do cardápio atualmente exibida.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TituloCategoria), nameof(SubtituloCategoria))]
    private TotemCategoria? _categoriaAtual;

    /// <summary>
    /// Falls back to "Cardápio" while no category is selected.
    /// </summary>
    public string TituloCategoria => CategoriaAtual?.Nome ?? "Cardápio";

    /// <summary>
    /// Counts the products in Produtos, not the category's Quantidade, so it reflects the filter
    /// actually applied.
    /// </summary>
    public string SubtituloCategoria => Produtos.Count switch
    {
        0 => "Nenhum produto aqui",
        1 => "1 opção",
        _ => $"{Produtos.Count} opções",
    };

    /// <summary>
    /// Any assignment the setter accepts as a change refilters Produtos.
    /// </summary>
    partial void OnCategoriaAtualChanged(TotemCategoria? value) => Filtrar();

    /// <summary>Itens exibidos na categoria atual.</summary>
    public ObservableCollection<TotemProduto> Produtos { get; } = [];
    public ObservableCollection<TotemItemCarrinho> Carrinho { get; } = [];

    /// <summary>Todo o cardápio, para filtrar por categoria.</summary>
    public List<TotemProduto> Todos { get; private set; } = [];

    /// <summary>
    /// The totals are recomputed on every read and have no change events of their own, so
    /// AtualizarTotais raises them.
    /// </summary>
    public decimal Total => Carrinho.Sum(c => c.Total);
    public string TotalTexto => "R$ " + Numero.Moeda(Total);
    public int QuantidadeItens => Carrinho.Sum(c => c.Quantidade);

    public string QuantidadeTexto => QuantidadeItens switch
    {
        0 => "Nenhum item",
        1 => "1 item",
        _ => $"{QuantidadeItens} itens",
    };

    public bool CarrinhoVazio => Carrinho.Count == 0;
    public bool TemItens => Carrinho.Count > 0;

    /// <summary>true = para viagem; false = comer aqui; null = ainda não escolhido.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocalTexto), nameof(ComerAqui), nameof(ParaViagemMarcado), nameof(LocalDefinido))]
    private bool? _paraViagem;

    /// <summary>
    /// A null value means the customer has not chosen yet and shows "Escolher".
    /// </summary>
    public string LocalTexto => ParaViagem == true ? "Para viagem" : ParaViagem == false ? "Comer aqui" : "Escolher";
    public bool ComerAqui => ParaViagem == false;
    public bool ParaViagemMarcado => ParaViagem == true;
    /// <summary>O cliente já escolheu comer aqui ou levar.</summary>
    public bool LocalDefinido => ParaViagem != null;

    /// <summary>Nome informado pelo cliente (opcional).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NomeTexto), nameof(TemNome))]
    private string? _nomeCliente;

    /// <summary>
    /// The non-null assertion holds because null or blank names have already taken the first
    /// branch.
    /// </summary>
    public string NomeTexto => string.IsNullOrWhiteSpace(NomeCliente) ? "Toque para informar (opcional)" : NomeCliente!;
    public bool TemNome => !string.IsNullOrWhiteSpace(NomeCliente);

    /// <summary>Observação geral do pedido inteiro (ex.: "sem catchup, embrulha separado").</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ObservacaoTexto), nameof(TemObservacao))]
    private string? _observacaoPedido;

    public string ObservacaoTexto => string.IsNullOrWhiteSpace(ObservacaoPedido) ? "Nenhuma (opcional)" : ObservacaoPedido!;
    public bool TemObservacao => !string.IsNullOrWhiteSpace(ObservacaoPedido);

    [ObservableProperty] private bool _enviando;

    /// <summary>Texto do número da senha nas telas de resultado.</summary>
    [ObservableProperty] private string _senha = "";

    [ObservableProperty] private string _senhaNome = "";
    [ObservableProperty] private string _senhaTotal = "";
    [ObservableProperty] private string _senhaImpressao = "";
    [ObservableProperty] private string _senhaContagem = "";

    public TotemEstado()
    {
        // Links each cart line to LinhaMudou so that edits inside a line, such as a quantity
        // change, also refresh the totals.
        Carrinho.CollectionChanged += (_, e) =>
        {
            if (e.OldItems != null) foreach (TotemItemCarrinho c in e.OldItems) c.PropertyChanged -= LinhaMudou;
            // Detaching first keeps a line that is added again from being subscribed twice and
            // refreshing twice.
            if (e.NewItems != null) foreach (TotemItemCarrinho c in e.NewItems) { c.PropertyChanged -= LinhaMudou; c.PropertyChanged += LinhaMudou; }
            AtualizarTotais();
        };
    }

    private void LinhaMudou(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => AtualizarTotais();

    /// <summary>
    /// Public so that callers can force a refresh after changes the events do not report, as
    /// AtualizarPrecos does at its end.
    /// </summary>
    public void AtualizarTotais()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalTexto));
        OnPropertyChanged(nameof(QuantidadeItens));
        OnPropertyChanged(nameof(QuantidadeTexto));
        OnPropertyChanged(nameof(CarrinhoVazio));
        OnPropertyChanged(nameof(TemItens));
    }

    /// <summary>Carrega o cardápio e monta as categorias.</summary>
    public void DefinirCardapio(IEnumerable<ItemCardapioTotem> itens)
    {
        Todos = [.. itens.Select(i => new TotemProduto(i))];

        // The categories are rebuilt as new objects, so the old selection is matched by Todas, Id
        // and Nome. If nothing matches, the all-items entry at index 0 is used.
        TotemCategoria? atual = CategoriaAtual;
        Categorias.Clear();
        Categorias.Add(new TotemCategoria { Nome = "Todos", Quantidade = Todos.Count, Todas = true });
        // Groups by the pair of id and name, so one id that appears with two names gives two
        // categories.
        foreach (var grupo in Todos.GroupBy(p => (p.Item.CategoriaId, p.Item.Categoria)))
            Categorias.Add(new TotemCategoria { Id = grupo.Key.CategoriaId, Nome = grupo.Key.Categoria, Quantidade = grupo.Count() });

        CategoriaAtual = Categorias.FirstOrDefault(c => atual != null && c.Todas == atual.Todas && c.Id == atual.Id && c.Nome == atual.Nome) ?? Categorias[0];
        Filtrar();
    }

    /// <summary>Categorias do cardápio atual (a primeira é "Todos").</summary>
    public ObservableCollection<TotemCategoria> Categorias { get; } = [];

    public void Filtrar()
    {
        Produtos.Clear();
        TotemCategoria? c = CategoriaAtual;
        foreach (var p in Todos.Where(p => c == null || c.Todas || (p.Item.CategoriaId == c.Id && p.Categoria == c.Nome)))
            Produtos.Add(p);
        // Raised by hand because refilling Produtos alone does not notify this derived text.
        OnPropertyChanged(nameof(SubtituloCategoria));
    }

    public TotemItemCarrinho Adicionar(TotemProduto produto, int quantidade, string? observacao)
    {
        // Blank notes become null and other notes are trimmed. Adding a product with " sem gelo "
        // and then "sem gelo" therefore merges both into one line.
        string? obs = string.IsNullOrWhiteSpace(observacao) ? null : observacao.Trim();
        var existente = Carrinho.FirstOrDefault(c => c.Produto.Id == produto.Id && c.Observacao == obs);
        if (existente != null)
        {
            // Merging adds to the existing quantity, capped at TotemServico.MaxQuantidadeLinha.
            // With a cap of 10, 8 plus 5 gives 10.
            existente.Quantidade = (int)Math.Min(PrireFen.Dados.Servicos.TotemServico.MaxQuantidadeLinha, existente.Quantidade + quantidade);
            return existente;
        }
        // The limit of 60 counts only distinct lines, and merges into an existing line are never
        // blocked.
        if (Carrinho.Count >= 60)
            throw new PrireFen.Dominio.RegraNegocioException("O pedido pode ter no máximo 60 itens diferentes.");
        var item = new TotemItemCarrinho(produto, (int)Math.Min(PrireFen.Dados.Servicos.TotemServico.MaxQuantidadeLinha, quantidade), obs);
        Carrinho.Add(item);
        return item;
    }

    /// <summary>Atualiza os preços do cardápio (e dos itens no carrinho) com os vigentes.</summary>
    public void AtualizarPrecos(IReadOnlyDictionary<int, decimal> novos)
    {
        // An empty dictionary changes nothing.
        if (novos.Count == 0) return;
        // The menu is rebuilt only when at least one known product has a different price. Products
        // missing from the dictionary keep their item.
        if (Todos.Any(t => novos.TryGetValue(t.Id, out var p) && p != t.Preco))
        {
            DefinirCardapio([.. Todos.Select(t => novos.TryGetValue(t.Id, out var p) ? t.Item with { Preco = p } : t.Item)]);
        }
        // Each affected line gets the menu product with the new price. If that product is not on
        // the menu, a new wrapper with the new price is used.
        foreach (var linha in Carrinho)
            if (novos.TryGetValue(linha.Produto.Id, out var p) && p != linha.Produto.Preco)
                linha.Produto = Todos.FirstOrDefault(t => t.Id == linha.Produto.Id && t.Preco == p) ?? new TotemProduto(linha.Produto.Item with { Preco = p });
        // Raises the totals once, after every line has been updated.
        AtualizarTotais();
    }

    /// <summary>Limpa o pedido (após mandar ou cancelar) e volta ao cardápio.</summary>
    public void Limpar()
    {
        // Clearing the cart fires CollectionChanged, which refreshes the totals.
        Carrinho.Clear();
        ParaViagem = null;
        NomeCliente = null;
        ObservacaoPedido = null;
        Enviando = false;
        // Returns to the all-items category only if a menu has been loaded.
        if (Categorias.Count > 0) CategoriaAtual = Categorias[0];
    }
}
