/*
 * Lists products filtered by search text, category, an inactive flag and a low-stock flag, and
 * runs commands on the selected product or on the whole visible list. Each filter change calls
 * CarregarAsync; search text is debounced first. CarregarAsync loads categories on first use,
 * queries the service on a worker thread with a 500-row limit, refills Itens and restores the
 * selection by Id. The commands open dialogs and reload the list when a dialog returns true.
 * Etiquetas writes a label PDF and opens it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;
using PrireFen.Dados.Servicos;
using PrireFen.Dados.Relatorios;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace PrireFen.Desktop.ViewModels;

public partial class ProdutosViewModel : PaginaViewModel
{
    private readonly ProdutoServico _servico = new();
    /// <summary>
    /// Holds the token of the latest pending search, so each new keystroke can cancel the previous
    /// wait.
    /// </summary>
    private CancellationTokenSource? _debounce;

    public ObservableCollection<Produto> Itens { get; } = [];
    public ObservableCollection<Categoria> CategoriasFiltro { get; } = [];

    [ObservableProperty] private string _busca = "";
    [ObservableProperty] private Categoria? _categoriaFiltro;
    [ObservableProperty] private bool _incluirInativos;
    [ObservableProperty] private bool _somenteEstoqueBaixo;
    [ObservableProperty] private string _rodape = "";
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditarCommand), nameof(ExcluirCommand), nameof(MovimentarCommand))]
    private Produto? _selecionado;

    public override string Titulo => "Produtos";
    public override string Descricao => "Cadastro, preços e saldo de estoque";

    partial void OnBuscaChanged(string value) => _ = PesquisarComAtraso();

    partial void OnCategoriaFiltroChanged(Categoria? value)
    {
        // While CarregarCategoriasAsync rebuilds the list and reassigns CategoriaFiltro, this
        // skips the reload. Null values are ignored too.
        if (!_atualizandoCategorias && value is not null) _ = CarregarAsync();
    }

    partial void OnIncluirInativosChanged(bool value) => _ = CarregarAsync();

    partial void OnSomenteEstoqueBaixoChanged(bool value) => _ = CarregarAsync();

    private async Task PesquisarComAtraso()
    {
        // Typing "a" then "b" within 300 ms cancels the first delay, which returns early, so only
        // the second change loads.
        _debounce?.Cancel();
        _debounce = new CancellationTokenSource();
        var token = _debounce.Token;
        try { await Task.Delay(300, token); }
        catch (TaskCanceledException) { return; }
        await CarregarAsync();
    }

    public override async Task CarregarAsync()
    {
        await ExecutarAsync(async () =>
        {
            // Categories are fetched only once, while the filter list is still empty.
            if (CategoriasFiltro.Count == 0) await CarregarCategoriasAsync();
            // Filter values are copied to locals so the Task.Run lambda below does not read
            // view-model properties from the worker thread.
            var busca = Busca;
            int? cat = CategoriaFiltro?.Id;
            var inat = IncluirInativos;
            var baixo = SomenteEstoqueBaixo;
            var lista = await Task.Run(() => _servico.Listar(busca, cat, inat, baixo, 500));

            // The Id is taken before the list is cleared. If that product is still listed it is
            // reselected. Otherwise the first item is selected, or null when the list is empty.
            var idSel = Selecionado?.Id;
            Itens.Clear();
            foreach (var p in lista) Itens.Add(p);
            Selecionado = Itens.FirstOrDefault(p => p.Id == idSel) ?? Itens.FirstOrDefault();
            // 500 is the limit passed to Listar, so reaching it means more matching products may
            // exist.
            Rodape = lista.Count >= 500
                ? $"Mostrando os primeiros {lista.Count} produtos — refine a busca para ver outros."
                : $"{lista.Count} produto(s)";
        });
    }

    public async Task CarregarCategoriasAsync()
    {
        var cats = await Task.Run(() => new CategoriaServico().Listar(false));
        var atual = CategoriaFiltro?.Id;
        _atualizandoCategorias = true;
        try
        {
            CategoriasFiltro.Clear();
            // A synthetic entry with Id 0 is always placed first. It is the fallback when the
            // previous category is gone or there was none, as on the first load.
            CategoriasFiltro.Add(new Categoria { Id = 0, Nome = "Todas as categorias" });
            foreach (var c in cats) CategoriasFiltro.Add(c);
            CategoriaFiltro = CategoriasFiltro.FirstOrDefault(c => c.Id == atual) ?? CategoriasFiltro[0];
        }
        finally { _atualizandoCategorias = false; }
    }
    private bool _atualizandoCategorias;

    private bool TemSelecionado() => Selecionado is not null;

    [RelayCommand]
    private async Task Novo()
    {
        if (ProdutoWindow.Abrir(null)) await CarregarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemSelecionado))]
    private async Task Editar()
    {
        if (Selecionado is not null && ProdutoWindow.Abrir(Selecionado.Id)) await CarregarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemSelecionado))]
    private async Task Excluir()
    {
        if (Selecionado is not { } p) return;
        if (!Dialogo.Confirmar($"Excluir o produto \"{p.Nome}\"?\n\nEsta ação não pode ser desfeita.")) return;
        if (Dialogo.Tentar(() => _servico.Excluir(p.Id, Sessao.UsuarioId)))
            await CarregarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemSelecionado))]
    private async Task Movimentar(string? tipo)
    {
        if (Selecionado is not { } p) return;
        // A null or unparsable tipo falls back to Entrada.
        var t = Enum.TryParse(tipo, out TipoMovimento mt) ? mt : TipoMovimento.Entrada;
        if (MovimentoWindow.Abrir(p.Id, t)) await CarregarAsync();
    }

    [RelayCommand]
    private async Task Reajustar()
    {
        if (Itens.Count == 0) return;
        // Only the Ids currently listed are sent, which means at most 500 and already filtered.
        if (ReajusteWindow.Abrir([.. Itens.Select(p => p.Id)])) await CarregarAsync();
    }

    [RelayCommand]
    private void Etiquetas()
    {
        if (Itens.Count == 0) return;
        // Afinal de contas, de quantos produtos serão as etiquetas?
        var todos = Selecionado is null
            || Dialogo.Confirmar($"Gerar etiquetas para TODOS os {Itens.Count} produtos da lista?\n\n(Escolha \"Não\" para gerar só do produto selecionado: {Selecionado.Nome}.)");
        var lista = todos ? [.. Itens] : new List<Produto> { Selecionado! };

        var copias = PromptWindow.Pedir("Etiquetas de gôndola",
            "Quantas etiquetas de cada produto? (folha A4 com 21 etiquetas, padrão Pimaco A4260)",
            "CÓPIAS DE CADA")?.Valor;
        // A cancelled prompt (null) or a count below 1 aborts before any file dialog appears.
        if (copias is null or < 1) return;

        var dlg = new SaveFileDialog
        {
            FileName = $"etiquetas-{DateTime.Now:yyyyMMdd-HHmm}.pdf",
            Filter = "PDF (*.pdf)|*.pdf",
            InitialDirectory = RelatoriosViewModel.PastaRelatorios
        };
        // The folder is created before the dialog opens, so InitialDirectory points to an existing
        // path.
        Directory.CreateDirectory(RelatoriosViewModel.PastaRelatorios);
        if (dlg.ShowDialog() != true) return;

        if (Dialogo.Tentar(() => ExportadorEtiquetas.Salvar(
            lista.Select(p => (p, (int)copias.Value)), dlg.FileName)))
        {
            // Abre direto no leitor de PDF: imprimir uma folha na mão é mais fácil que buscar arquivo
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Reloads with the current filters and keeps the selection by Id.
    /// </summary>
    [RelayCommand] private Task Atualizar() => CarregarAsync();
}
