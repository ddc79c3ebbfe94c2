/*
 * Loads chart-of-accounts entries and cost centers on a background thread, narrows the accounts by
 * the search text, and refills the two bound collections while keeping the current selections by
 * Id. Each command opens an edit window or calls the service to toggle or delete an item. After a
 * change it reloads the parent's registries and then this tab, both inside Pai.Executar. Changes
 * to the inactive flag or the search text start a reload only after the first load has finished.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Aba "Plano de contas": o plano do DRE e os centros de custo.</summary>
public partial class PlanoFinanceiroViewModel : AbaFinanceiroViewModel
{
    /// <summary>
    /// Changing the selected account re-evaluates whether the edit, toggle and delete account
    /// commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditarPlanoCommand), nameof(AlternarPlanoCommand), nameof(ExcluirPlanoCommand))]
    private PlanoConta? _selecionado;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenomearCentroCommand), nameof(AlternarCentroCommand), nameof(ExcluirCentroCommand))]
    private CentroCusto? _centroSelecionado;

    /// <summary>
    /// Guards the change handlers, so setting IncluirInativos or Busca before the first load does
    /// not start a reload.
    /// </summary>
    [ObservableProperty]
    private bool _carregado;

    /// <summary>
    /// Holds only the accounts left after the search filter, whereas SugerirCodigo reads the
    /// unfiltered Pai.Planos.
    /// </summary>
    public ObservableCollection<PlanoConta> Planos { get; } = new();

    public ObservableCollection<CentroCusto> Centros { get; } = new();

    [ObservableProperty]
    private bool _incluirInativos = true;

    [ObservableProperty]
    private string _busca = "";

    public PlanoFinanceiroViewModel(FinanceiroViewModel pai) : base(pai) { }

    public override async Task CarregarAsync()
    {
        // Read on the calling thread before Task.Run. Cost centers are always listed with inactive
        // ones included.
        var incluirInativos = IncluirInativos;
        var (planos, centros) = await Task.Run(() => (Servico.ListarPlanos(incluirInativos), Servico.ListarCentros(true)));

        // Filters accounts only: the code must start with the text, while the name or the group
        // label only needs to contain it, all ignoring case. Cost centers are never filtered.
        var busca = Busca.Trim();
        if (busca.Length > 0)
        {
            planos = planos.Where(p =>
                p.Codigo.StartsWith(busca, StringComparison.OrdinalIgnoreCase)
                || p.Nome.Contains(busca, StringComparison.CurrentCultureIgnoreCase)
                || FinanceiroTextos.Grupo(p.GrupoDre).Contains(busca, StringComparison.CurrentCultureIgnoreCase))
                .ToList();
        }

        // Captured before the collections are cleared so the selection can be restored by Id. If
        // the item is gone or filtered out, the selection becomes null.
        var idP = Selecionado?.Id;
        var idC = CentroSelecionado?.Id;

        Planos.Clear();
        foreach (var p in planos)
            Planos.Add(p);

        Centros.Clear();
        foreach (var c in centros)
            Centros.Add(c);

        Selecionado = Planos.FirstOrDefault(p => p.Id == idP);
        CentroSelecionado = Centros.FirstOrDefault(c => c.Id == idC);

        // Set last, so the change handlers start reloading only after a complete first load.
        Carregado = true;
    }

    private async Task DepoisDeMudarAsync()
    {
        await Pai.Executar(async () =>
        {
            // Parent registries are reloaded first because SugerirCodigo suggests codes from
            // Pai.Planos.
            await Pai.RecarregarCadastrosAsync();
            await CarregarAsync();
        });
    }

    /// <summary>O próximo código livre no mesmo nível da conta selecionada (1.1.04 depois de 1.1.03).</summary>
    private string? SugerirCodigo()
    {
        if (Selecionado is not { } sel)
            return null;
        var posicao = sel.Codigo.LastIndexOf('.');
        if (posicao < 0)
            return null;
        var prefixo = sel.Codigo[..(posicao + 1)];
        var largura = sel.Codigo.Length - prefixo.Length;
        var maior = Pai.Planos.Where(p => p.Codigo.StartsWith(prefixo) && !p.Codigo[prefixo.Length..].Contains('.'))
            .Select(p => int.TryParse(p.Codigo[prefixo.Length..], out var n) ? n : 0).DefaultIfEmpty(0).Max();
        return prefixo + (maior + 1).ToString(new string('0', Math.Max(1, largura)));
    }

    private bool TemPlano() => Selecionado is not null;

    private bool TemCentro() => CentroSelecionado is not null;

    [RelayCommand]
    private async Task NovoPlano()
    {
        var sugestao = SugerirCodigo();
        if (Janela(() => PrireFen.Desktop.Views.FinanceiroPlanoWindow.Abrir(null, sugestao)))
            await DepoisDeMudarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemPlano))]
    private async Task EditarPlano()
    {
        if (Selecionado is { } p && Janela(() => PrireFen.Desktop.Views.FinanceiroPlanoWindow.Abrir(p, null)))
            await DepoisDeMudarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemPlano))]
    private async Task AlternarPlano()
    {
        if (Selecionado is not { } p)
            return;
        var usuario = Sessao.UsuarioId;
        // Unlike deletion, the reload below runs whatever the toggle's outcome.
        await Pai.Executar(() => Task.Run(() => Servico.AlternarPlano(p.Id, usuario)));
        await DepoisDeMudarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemPlano))]
    private async Task ExcluirPlano()
    {
        if (Selecionado is not { } p || !Dialogo.Confirmar($"Excluir a conta \"{p}\" do plano de contas?"))
            return;
        var usuario = Sessao.UsuarioId;
        // Set only after the service call returns, so a failed deletion skips the reload.
        var ok = false;
        await Pai.Executar(async () =>
        {
            await Task.Run(() => Servico.ExcluirPlano(p.Id, usuario));
            ok = true;
        });
        if (ok)
            await DepoisDeMudarAsync();
    }

    [RelayCommand]
    private async Task NovoCentro()
    {
        if (Janela(() => PrireFen.Desktop.Views.FinanceiroCentroWindow.Abrir(null)))
            await DepoisDeMudarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemCentro))]
    private async Task RenomearCentro()
    {
        if (CentroSelecionado is { } c && Janela(() => PrireFen.Desktop.Views.FinanceiroCentroWindow.Abrir(c)))
            await DepoisDeMudarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemCentro))]
    private async Task AlternarCentro()
    {
        if (CentroSelecionado is not { } c)
            return;
        var usuario = Sessao.UsuarioId;
        await Pai.Executar(() => Task.Run(() => Servico.AlternarCentro(c.Id, usuario)));
        await DepoisDeMudarAsync();
    }

    [RelayCommand(CanExecute = nameof(TemCentro))]
    private async Task ExcluirCentro()
    {
        if (CentroSelecionado is not { } c || !Dialogo.Confirmar($"Excluir o centro de custo \"{c.Nome}\"?"))
            return;
        var usuario = Sessao.UsuarioId;
        var ok = false;
        await Pai.Executar(async () =>
        {
            await Task.Run(() => Servico.ExcluirCentro(c.Id, usuario));
            ok = true;
        });
        if (ok)
            await DepoisDeMudarAsync();
    }

    partial void OnIncluirInativosChanged(bool value)
    {
        // The inactive toggle reloads with a delay of 0, while the search text uses 250 for each
        // typed change.
        if (Carregado)
            RecarregarComAtraso(0);
    }

    partial void OnBuscaChanged(string value)
    {
        if (Carregado)
            RecarregarComAtraso(250);
    }
}
