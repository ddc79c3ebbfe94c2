/*
 * Supplier register page: it lists every supplier, inactive ones included, and fills the form from
 * the selected one. Saving sends the form as a new record when nothing is selected or as an edit
 * of the selection. Deleting asks for confirmation first. After a successful save or delete, the
 * form is cleared and the list is reloaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Quem vende para a loja — a lista que a entrada por nota usa.</summary>
public partial class FornecedoresViewModel : PaginaViewModel
{
    private readonly FornecedorServico _servico = new();

    public ObservableCollection<Fornecedor> Itens { get; } = new();

    [ObservableProperty] private Fornecedor? _selecionado;

    [ObservableProperty] private string _nome = "";
    [ObservableProperty] private string _documento = "";
    [ObservableProperty] private string _telefone = "";
    [ObservableProperty] private string _contato = "";

    public override string Titulo => "Fornecedores";
    public override string Descricao => "Quem vende para a loja (usado na entrada por nota)";
    public string TituloFormulario => Selecionado == null ? "Novo fornecedor" : "Editar fornecedor";

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        // The query runs off the UI thread, and the collection is cleared and refilled only once
        // the whole list has arrived.
        var lista = await Task.Run(() => _servico.Listar(incluirInativos: true));
        Itens.Clear();
        foreach (var f in lista) Itens.Add(f);
    });

    [RelayCommand]
    private void Novo()
    {
        Selecionado = null;
        // The setter skips the change hook when the selection is already null, so the form is
        // cleared here as well.
        OnSelecionadoChanged(null);
    }

    partial void OnSelecionadoChanged(Fornecedor? value)
    {
        Nome = value?.Nome ?? "";
        Documento = value?.Documento ?? "";
        Telefone = value?.Telefone ?? "";
        Contato = value?.Contato ?? "";
        OnPropertyChanged(nameof(TituloFormulario));
    }

    [RelayCommand]
    private async Task Salvar()
    {
        // Id falls back to 0 when nothing is selected, and Ativo is always sent as true.
        if (!Dialogo.Tentar(() => _servico.Salvar(new Fornecedor
        {
            Id = Selecionado?.Id ?? 0,
            Nome = Nome,
            Documento = Documento,
            Telefone = Telefone,
            Contato = Contato,
            Ativo = true,
        }, Sessao.UsuarioId)))
        {
            // On failure the form keeps what was typed, so the user can correct it and try again.
            return;
        }

        Novo();
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task Excluir()
    {
        // The selection is captured first, so the prompt and the delete use the same supplier even
        // if the selection changes meanwhile.
        var alvo = Selecionado;
        if (alvo is null || !Dialogo.Confirmar($"Excluir o fornecedor \"{alvo.Nome}\"?"))
        {
            return;
        }

        if (Dialogo.Tentar(() => _servico.Excluir(alvo.Id, Sessao.UsuarioId)))
        {
            Novo();
            await CarregarAsync();
        }
    }
}
