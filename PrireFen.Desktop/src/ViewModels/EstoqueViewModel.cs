/*
 * Lists stock movements between De and Ate, fetching them off the UI thread through
 * EstoqueServico, refilling Itens and summing them up in Rodape. The commands open the note-entry
 * or movement windows and reload only when those return true; editing either date also reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Movimentação de estoque — entradas, saídas e ajustes de saldo.
/// </summary>
public partial class EstoqueViewModel : PaginaViewModel
{
    public ObservableCollection<MovimentoEstoque> Itens { get; } = [];

    /// <summary>
    /// Default range is the last seven days through today, taken when the view model is built.
    /// </summary>
    [ObservableProperty] DateTime _de = DateTime.Today.AddDays(-7);
    [ObservableProperty] DateTime _ate = DateTime.Today;
    [ObservableProperty] string _rodape = "";

    public override string Titulo => "Movimentação de estoque";
    public override string Descricao => "Entradas, saídas e ajustes de saldo";

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        // Snapshots both dates so the background query cannot see a change made while it runs.
        var (de, ate) = (De, Ate);
        var movimentos = await Task.Run(() =>
            new EstoqueServico().ListarMovimentos(de, ate, limite: 2000));

        Itens.Clear();
        foreach (var m in movimentos) Itens.Add(m);

        // Example: 10 movements with 6 Entrada and 3 Saida give "10 movimento(s) · 6 entrada(s) ·
        // 3 saída(s)"; any other type counts only in the total.
        var entradas = movimentos.Count(m => m.Tipo == TipoMovimento.Entrada);
        var saidas = movimentos.Count(m => m.Tipo == TipoMovimento.Saida);
        Rodape = $"{movimentos.Count} movimento(s) · {entradas} entrada(s) · {saidas} saída(s)";
    });

    [RelayCommand]
    private async Task EntradaNota()
    {
        if (EntradaNotaWindow.Abrir()) await CarregarAsync();
    }

    [RelayCommand]
    private async Task NovoMovimento(string tipo)
    {
        // Null or unparseable text falls back to Entrada, so "Saida" opens a Saida movement and
        // "xyz" opens an Entrada one.
        var t = System.Enum.TryParse<TipoMovimento>(tipo, out var parsed)
            ? parsed : TipoMovimento.Entrada;

        if (MovimentoWindow.Abrir(null, tipo: t)) await CarregarAsync();
    }

    [RelayCommand]
    private Task Atualizar() => CarregarAsync();

    // Reagir à troca das datas carrega de novo.
    partial void OnDeChanged(DateTime value) => CarregarAsync();
    /// <summary>
    /// Changing both dates starts two loads, one per property.
    /// </summary>
    partial void OnAteChanged(DateTime value) => CarregarAsync();
}
