/*
 * Loads the management income statement for the chosen period on a background thread, copies its
 * lines into a bindable collection, and builds warnings about sold items lacking a recorded cost,
 * entries without a chart-of-accounts classification, and an empty period. Date edits schedule a
 * delayed reload only after a first load has finished, while the quick-period command sets both
 * dates at once and reloads immediately. Export computes the statement first when there is no
 * result yet.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

/// <summary>DRE gerencial do período.</summary>
public partial class DreFinanceiroViewModel : AbaFinanceiroViewModel
{
    public ObservableCollection<LinhaDre> Linhas { get; } = [];
    public ObservableCollection<string> Avisos { get; } = [];

    [ObservableProperty] private DateTime _de;
    [ObservableProperty] private DateTime _ate;
    [ObservableProperty] private Dre? _resultado;
    [ObservableProperty] private bool _carregado;

    /// <summary>
    /// True while Periodo assigns De and Ate together, so OnDeChanged and OnAteChanged skip their
    /// delayed reloads and only the single reload at the end of Periodo runs.
    /// </summary>
    private bool _ajustando;

    public DreFinanceiroViewModel(FinanceiroViewModel pai) : base(pai)
    {
        (De, Ate) = FinanceiroViewModel.PeriodoRapido("mes")!.Value;
    }

    public override async Task CarregarAsync()
    {
        // Both bounds are normalised with Dia and captured in locals before the calculation runs
        // inside Task.Run.
        var de = FinanceiroViewModel.Dia(De);
        var ate = FinanceiroViewModel.Dia(Ate);
        var r = await Task.Run(() => Servico.CalcularDre(de, ate));
        Resultado = r;
        Linhas.Clear(); foreach (var l in r.Linhas) Linhas.Add(l);
        Avisos.Clear();
        if (r.ItensSemCusto > 0)
            Avisos.Add($"{r.ItensSemCusto:N0} item(ns) vendido(s) sem o custo gravado na venda (vendas antigas): o CMV usou o custo atual do produto.");
        if (r.LancamentosSemClassificacao > 0)
            Avisos.Add($"{r.LancamentosSemClassificacao:N0} lançamento(s) sem plano de contas foram somados em \"Não operacional\". Classifique-os para uma DRE mais precisa.");
        // Shown only when there are no sales and every line is zero; an empty Linhas also passes
        // the All check.
        if (r.Vendas == 0 && r.Linhas.All(l => l.Valor == 0))
            Avisos.Add("Nenhuma venda ou lançamento no período.");
        Carregado = true;
    }

    [RelayCommand]
    private void Periodo(string qual)
    {
        // PeriodoRapido returns null for a key it does not know, the deconstruction pattern then
        // fails, and the command does nothing.
        if (FinanceiroViewModel.PeriodoRapido(qual) is not var (de, ate)) return;
        _ajustando = true;
        try { De = de; Ate = ate; }
        finally { _ajustando = false; }
        RecarregarComAtraso(0);
    }

    /// <summary>
    /// Nothing reloads until Carregado is set, so assigning the dates in the constructor triggers
    /// no calculation.
    /// </summary>
    partial void OnDeChanged(DateTime value) { if (!_ajustando && Carregado) RecarregarComAtraso(250); }
    partial void OnAteChanged(DateTime value) { if (!_ajustando && Carregado) RecarregarComAtraso(250); }

    [RelayCommand]
    private Task Exportar(string formato) => Pai.Executar(async () =>
    {
        // Resultado! relies on CarregarAsync having assigned Resultado before the report is built.
        if (Resultado is null) await CarregarAsync();
        await Pai.ExportarAsync(FinanceiroServico.RelatorioDre(Resultado!), "dre", formato);
    });
}
