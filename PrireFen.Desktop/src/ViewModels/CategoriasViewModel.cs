/*
 * Lists every category, including inactive ones, and edits the selected one in a form. Selecting a
 * category fills its name and switches to edit mode. Saving or deleting goes through the service,
 * then clears the form and reloads the list. Saving with nothing selected sends id 0, which asks
 * for a new category.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class CategoriasViewModel : PaginaViewModel
{
    private readonly CategoriaServico _servico = new();

    public override string Titulo => "Categorias";
    public override string Descricao => "Organize os produtos em grupos (Bebidas, Mercearia, Limpeza...)";
    public string TituloFormulario => Editando ? "Editar categoria" : "Nova categoria";

    public ObservableCollection<Categoria> Itens { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExcluirCommand))]
    private Categoria? _selecionada;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TituloFormulario))]
    private bool _editando;

    [ObservableProperty]
    private string _nome = "";

    public override async Task CarregarAsync()
    {
        await ExecutarAsync(async () =>
        {
            // The listing runs off the calling thread, and Itens is emptied only after it returns,
            // so a failed call leaves the old rows in place.
            var categorias = await Task.Run(() => _servico.Listar(incluirInativas: true));
            Itens.Clear();
            foreach (var c in categorias) Itens.Add(c);
        });
    }

    [RelayCommand]
    private void Nova()
    {
        Selecionada = null;
        Nome = "";
        Editando = false;
    }

    [RelayCommand]
    private async Task Salvar()
    {
        var id = Selecionada?.Id ?? 0;
        // When Dialogo.Tentar returns false, the method stops here and the typed name stays in the
        // form.
        var ok = Dialogo.Tentar(() => _servico.Salvar(id, Nome, Sessao.UsuarioId));
        if (!ok) return;

        Nova();
        await CarregarAsync();
    }

    [RelayCommand(CanExecute = nameof(PodeExcluir))]
    private async Task Excluir()
    {
        var c = Selecionada;
        if (c == null) return;
        if (!Dialogo.Confirmar($"Excluir a categoria \"{c.Nome}\"?\n\nOs produtos dela ficarão sem categoria."))
            return;

        var ok = Dialogo.Tentar(() => _servico.Excluir(c.Id, Sessao.UsuarioId));
        if (!ok) return;

        Nova();
        await CarregarAsync();
    }

    private bool PodeExcluir() => Selecionada != null;

    /// <summary>
    /// Clearing the selection empties the form. Nova still resets Nome and Editando itself, because
    /// this hook does not run when the selection was already null.
    /// </summary>
    partial void OnSelecionadaChanged(Categoria? value)
    {
        Nome = value?.Nome ?? "";
        Editando = value != null;
    }
}
