/*
 * Builds the cash-flow tab for a period grouped by day or by month. The calculation runs on a
 * background thread, and its result is spread into bindable collections: period lines, realized
 * and forecast categories, and chart bars scaled to a fixed height. It also composes a notice
 * about open items due before the period or already overdue, plus a subtitle explaining the
 * opening balance. De, Ate and Mensal share one change handler that schedules a delayed reload
 * once data is loaded. The quick-period command sets them under a guard and then reloads once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Uma barra do gráfico: saldo positivo para cima e negativo para baixo.</summary>
public record BarraFluxo(string Rotulo, double Positivo, double Negativo, string Dica, bool Futuro);

/// <summary>Fluxo de caixa: gráfico de barras com entradas, saídas, saldo e acumulado.</summary>
public partial class FluxoFinanceiroViewModel : AbaFinanceiroViewModel
{
    public ObservableCollection<LinhaFluxo> Linhas { get; } = [];
    public ObservableCollection<CategoriaFluxo> Realizado { get; } = [];
    public ObservableCollection<CategoriaFluxo> Previsto { get; } = [];
    public ObservableCollection<BarraFluxo> Barras { get; } = [];
    /// <summary>
    /// Height of the tallest bar. The period with the largest absolute balance gets this height,
    /// and every other bar is proportional to it.
    /// </summary>
    private const double AlturaBarra = 70;

    [ObservableProperty] private DateTime _de;
    [ObservableProperty] private DateTime _ate;
    [ObservableProperty] private bool _mensal;
    [ObservableProperty] private FluxoCaixa? _fluxo;
    [ObservableProperty] private string _avisoVencidos = "";
    [ObservableProperty] private bool _carregado;
    [ObservableProperty] private string _subtituloSaldoInicial = "contas financeiras";

    /// <summary>
    /// Guard set by Periodo so that its several property assignments do not each schedule a reload
    /// through Mudou.
    /// </summary>
    private bool _ajustando;

    public FluxoFinanceiroViewModel(FinanceiroViewModel pai) : base(pai)
    {
        (De, Ate) = FinanceiroViewModel.PeriodoRapido("mes")!.Value;
    }

    /// <summary>
    /// Shared handler for De, Ate and Mensal. It ignores changes before the first load, and changes
    /// made inside Periodo.
    /// </summary>
    private void Mudou()
    {
        if (_ajustando || !Carregado) return;
        RecarregarComAtraso(250);
    }

    partial void OnDeChanged(DateTime value) => Mudou();
    partial void OnAteChanged(DateTime value) => Mudou();
    partial void OnMensalChanged(bool value) => Mudou();

    public override async Task CarregarAsync()
    {
        var de = FinanceiroViewModel.Dia(De);
        var ate = FinanceiroViewModel.Dia(Ate);
        var agrupamento = Mensal ? AgrupamentoFluxo.Mensal : AgrupamentoFluxo.Diario;
        var f = await Task.Run(() => Servico.CalcularFluxo(de, ate, agrupamento));
        Fluxo = f;
        Linhas.Clear(); foreach (var l in f.Linhas) Linhas.Add(l);
        Realizado.Clear(); foreach (var c in f.Categorias.Where(c => !c.Previsto)) Realizado.Add(c);
        Previsto.Clear(); foreach (var c in f.Categorias.Where(c => c.Previsto)) Previsto.Add(c);

        Barras.Clear();
        // Bars are built only for 62 periods or fewer; above that Barras is left empty.
        if (f.Linhas.Count <= 62)
        {
            // The divisor is the largest absolute balance, never below 1, so it is never zero. For
            // balances 500, −1000 and 250, max is 1000, giving bars of 35 up, 70 down and 17.5 up.
            var max = Math.Max(1m, f.Linhas.Select(l => Math.Abs(l.Saldo)).DefaultIfEmpty(1m).Max());
            foreach (var l in f.Linhas)
            {
                // Any grouping other than daily is labelled with the abbreviated month name, daily
                // bars with the day number.
                var rotulo = f.Agrupamento != AgrupamentoFluxo.Diario ? l.Inicio.ToString("MMM") : l.Inicio.Day.ToString();
                Barras.Add(new BarraFluxo(
                    rotulo,
                    l.Saldo > 0 ? (double)(l.Saldo / max) * AlturaBarra : 0,
                    l.Saldo < 0 ? (double)(-l.Saldo / max) * AlturaBarra : 0,
                    $"{l.Periodo}\nEntradas: {l.EntradasRealizadas + l.EntradasPrevistas:C2}\nSaídas: {l.SaidasRealizadas + l.SaidasPrevistas:C2}\nSaldo: {l.Saldo:C2}\nAcumulado: {l.Acumulado:C2}",
                    l.Futuro));
            }
        }

        // The checks run in order. If the open items due before the period start sum to anything
        // but zero, the notice says they are already in the projected opening balance. Otherwise,
        // if the overdue totals sum to zero, the text is empty. Otherwise the notice lists the
        // overdue amounts counted in today's forecast.
        AvisoVencidos = f.PrevistoAntesReceber + f.PrevistoAntesPagar != 0
            ? $"Período futuro: títulos em aberto que vencem antes de {f.De:dd/MM/yyyy} (inclusive os vencidos) não entram nos dias do período; " +
              $"o saldo deles (a receber {f.PrevistoAntesReceber:C2} · a pagar {f.PrevistoAntesPagar:C2}) já está no saldo inicial projetado."
            : f.VencidosReceber + f.VencidosPagar == 0
                ? ""
                : $"Títulos vencidos e não quitados entram na previsão de hoje: a receber {f.VencidosReceber:C2} · a pagar {f.VencidosPagar:C2}.";
        // When amounts forecast before the period exist, the subtitle splits the opening balance
        // into account balances plus that forecast.
        SubtituloSaldoInicial = f.PrevistoAntes != 0
            ? $"contas {f.SaldoInicial:C2} + previsto antes {f.PrevistoAntes:C2}"
            : "contas financeiras";
        Carregado = true;
    }

    [RelayCommand]
    private void Periodo(string qual)
    {
        if (FinanceiroViewModel.PeriodoRapido(qual) is not var (de, ate)) return;
        _ajustando = true;
        try
        {
            De = de;
            Ate = ate;
            // Year periods switch to monthly grouping inside the guard, so this change schedules
            // no extra reload. Other keys leave Mensal as it was.
            if (qual == "ano" || qual == "anoPassado") Mensal = true;
        }
        finally { _ajustando = false; }
        RecarregarComAtraso(0);
    }

    [RelayCommand]
    private Task Exportar(string formato) => Pai.Executar(async () =>
    {
        // Fluxo! relies on CarregarAsync having assigned Fluxo before the report is built.
        if (Fluxo is null) await CarregarAsync();
        await Pai.ExportarAsync(FinanceiroServico.RelatorioFluxo(Fluxo!), "fluxo-de-caixa", formato);
    });
}
