/*
 * Lists customers with their tab balances, filtered by search text and an owing-only flag, and
 * edits the selected one. It also shows that customer's statement and records payments against the
 * tab. Changing the search or the flag reloads at once. Each reload reselects the previous
 * customer by id, and every selection change refills the form and fetches the statement in the
 * background.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class ClientesViewModel : PaginaViewModel
{
    private readonly ClienteServico _servico;

    public override string Titulo => "Clientes";
    public override string Descricao => "Cadastro de clientes, fiado e recebimentos";
    public ObservableCollection<ClienteSaldo> Itens { get; } = new();
    public ObservableCollection<LancamentoExtrato> Extrato { get; } = new();
    public IReadOnlyList<FormaPagamento> FormasRecebimento { get; }

    public string TituloFormulario => Selecionado != null ? "Editar cliente" : "Novo cliente";
    public bool TemSelecionado => Selecionado != null;

    [ObservableProperty]
    private string _busca = "";

    [ObservableProperty]
    private bool _somenteDevedores;

    [ObservableProperty]
    private ClienteSaldo? _selecionado;

    [ObservableProperty]
    private string _nome = "";

    [ObservableProperty]
    private string _telefone = "";

    [ObservableProperty]
    private string _documento = "";

    [ObservableProperty]
    private string _limite = "";

    [ObservableProperty]
    private string _valorReceber = "";

    [ObservableProperty]
    private FormaPagamento _formaReceber = FormaPagamento.Dinheiro;

    [ObservableProperty]
    private string _totalAReceber = "";

    public ClientesViewModel()
    {
        _servico = new ClienteServico();
        // O fiado se recebe nas formas em que o dinheiro entra de fato (a mesma regra do Receber).
        FormasRecebimento = FormaPagamentoRegras.QueEntram;
    }

    /// <summary>
    /// Sequence number of the latest list load, used to drop results from older loads that finish
    /// after newer ones.
    /// </summary>
    private int _carga;

    private const int MaxLinhas = 1000;

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        var busca = Busca;
        var somenteDevedores = SomenteDevedores;
        var vez = ++_carga;
        // Asks for one row more than MaxLinhas to detect truncation, fetching the debt summary in
        // the same background task. For example, if 1001 rows return, 1000 are shown and the
        // refine-search note is appended.
        var (lista, (clientes, total)) = await Task.Run(() => (_servico.Listar(busca, somenteDevedores, 1001),
            _servico.ResumoDevedores()));
        if (vez != _carga) return;

        var id = Selecionado?.Cliente.Id;
        Itens.Clear();
        foreach (var c in lista.Take(MaxLinhas)) Itens.Add(c);
        TotalAReceber = $"Total a receber: {total:C2} de {clientes:N0} cliente(s)" +
                        (lista.Count > MaxLinhas ? $" · a lista mostra os primeiros {MaxLinhas:N0}: refine a busca para ver outros" : "");
        // Keeps the previous customer selected if they are still in the new rows; otherwise the
        // selection becomes null, which clears the form.
        Selecionado = Itens.FirstOrDefault(c => c.Cliente.Id == id);
    });

    private async Task CarregarExtratoAsync()
    {
        // Cleared first so a deselected or newly picked customer never shows the previous
        // statement.
        Extrato.Clear();
        var atual = Selecionado;
        if (atual == null) return;

        var lancamentos = await Task.Run(() => _servico.Extrato(atual.Cliente.Id));
        if (atual != Selecionado) return; // clicou em outro cliente enquanto esperava
        foreach (var l in lancamentos) Extrato.Add(l);
    }

    [RelayCommand]
    private void Novo() => Selecionado = null;

    [RelayCommand]
    private async Task Salvar()
    {
        // With no selection, id 0 and Ativo true create a new customer, while an existing customer
        // keeps their Ativo flag. The limit is also parsed inside the Tentar call.
        var ok = Dialogo.Tentar(() => _servico.Salvar(new Cliente
        {
            Id = Selecionado?.Cliente.Id ?? 0,
            Nome = Nome,
            Telefone = Telefone,
            Documento = Documento,
            LimiteFiado = Numero.Ler(Limite, "Limite de fiado"),
            Ativo = Selecionado?.Cliente.Ativo ?? true
        }, Sessao.UsuarioId));
        if (!ok) return;

        await CarregarAsync();
    }

    [RelayCommand]
    private async Task Receber()
    {
        var atual = Selecionado;
        if (atual == null) return;

        if (!Dialogo.Tentar(() =>
        {
            var valor = Numero.Ler(ValorReceber, "Valor");
            // The payment is tied to this terminal's open cash register if there is one; otherwise
            // a null register id is passed.
            var caixa = new CaixaServico().ObterAberto(Sessao.Terminal);
            new ClienteServico().Receber(atual.Cliente.Id, valor, FormaReceber, caixa?.Id, Sessao.UsuarioId, null);
            Dialogo.Info($"Recebido {valor:C2} de {atual.Cliente.Nome} ({FormaPagamentoTexto.Nome(FormaReceber)}).");
        })) return;

        await CarregarAsync();
    }

    /// <summary>
    /// The reload is not awaited; the load counter keeps overlapping reloads from overwriting newer
    /// results.
    /// </summary>
    partial void OnBuscaChanged(string value) => CarregarAsync();
    partial void OnSomenteDevedoresChanged(bool value) => CarregarAsync();

    partial void OnSelecionadoChanged(ClienteSaldo? value)
    {
        Nome = value?.Cliente.Nome ?? "";
        Telefone = value?.Cliente.Telefone ?? "";
        Documento = value?.Cliente.Documento ?? "";
        // A zero limit shows as an empty field. The amount to receive is prefilled with the
        // balance only when that balance is positive.
        Limite = value == null || value.Cliente.LimiteFiado == 0 ? "" : value.Cliente.LimiteFiado.ToString("N2");
        ValorReceber = value != null && value.Saldo > 0 ? value.Saldo.ToString("N2") : "";
        OnPropertyChanged(nameof(TituloFormulario));
        OnPropertyChanged(nameof(TemSelecionado));

        _ = CarregarExtratoAsync();
    }
}
