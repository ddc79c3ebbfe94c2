/*
 * Coordinates the Financeiro screen. It builds one tab view model per tab, each holding a
 * reference back to this object, and keeps shared registry lists that the tabs read from it.
 * CarregarAsync checks permission, runs FinanceiroServico.GarantirPadroes, refreshes those lists
 * and then loads only the visible tab. After that, tab switches, the refresh command and the F2/F6
 * shortcuts act on the current tab through Executar. The class also writes reports to the reports
 * folder and opens them, and it computes the quick date ranges used by the tabs' filters.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Módulo Financeiro: contas a pagar/receber, fluxo, DRE, extratos, conciliação
/// bancária e cadastros.</summary>
public partial class FinanceiroViewModel : PaginaViewModel
{
    // Abas.
    public const int AbaPagar = 0, AbaReceber = 1, AbaFluxo = 2, AbaDre = 3,
        AbaContas = 4, AbaConciliacao = 5, AbaPlano = 6;

    /// <summary>Índice da aba em exibição (vincula o TabControl).</summary>
    [ObservableProperty] private int _aba;

    /// <summary>Usuário sem permissão de gestão: tela inteira bloqueada.</summary>
    [ObservableProperty] private bool _semAcesso;

    public override string Titulo => "Financeiro";
    public override string Descricao => "Contas a pagar e a receber, fluxo de caixa, DRE e conciliação bancária";

    public TitulosFinanceiroViewModel Pagar { get; }
    public TitulosFinanceiroViewModel Receber { get; }
    public FluxoFinanceiroViewModel Fluxo { get; }
    public DreFinanceiroViewModel Dre { get; }
    public ContasFinanceiroViewModel Contas { get; }
    public ConciliacaoFinanceiroViewModel Conciliacao { get; }
    public PlanoFinanceiroViewModel Plano { get; }

    /// <summary>Dados de cadastro compartilhados (conta/plano/centro/fornecedor/cliente),
    /// recarregados em <see cref="CarregarAsync"/>.</summary>
    public IReadOnlyList<ContaFinanceira> ContasAtivas { get; private set; } = [];
    public IReadOnlyList<PlanoConta> Planos { get; private set; } = [];
    public IReadOnlyList<CentroCusto> Centros { get; private set; } = [];
    public IReadOnlyList<Fornecedor> Fornecedores { get; private set; } = [];
    public IReadOnlyList<Cliente> Clientes { get; private set; } = [];
    public PlanosNeutros Neutros { get; private set; } = PlanosNeutros.Nenhum;

    public FinanceiroViewModel()
    {
        Pagar = new TitulosFinanceiroViewModel(this, TipoTitulo.Pagar);
        Receber = new TitulosFinanceiroViewModel(this, TipoTitulo.Receber);
        Fluxo = new FluxoFinanceiroViewModel(this);
        Dre = new DreFinanceiroViewModel(this);
        Contas = new ContasFinanceiroViewModel(this);
        Conciliacao = new ConciliacaoFinanceiroViewModel(this);
        Plano = new PlanoFinanceiroViewModel(this);
    }

    /// <summary>
    /// Maps Aba to its tab view model. Any value not listed, including AbaPlano (6) or an
    /// out-of-range index, falls through to Plano.
    /// </summary>
    private AbaFinanceiroViewModel AbaAtual => Aba switch
    {
        AbaPagar => Pagar, AbaReceber => Receber, AbaFluxo => Fluxo, AbaDre => Dre,
        AbaContas => Contas, AbaConciliacao => Conciliacao, _ => Plano,
    };

    /// <summary>
    /// Stays true while CarregarAsync runs, so OnAbaChanged starts no second load if Aba changes
    /// meanwhile. CarregarAsync already loads AbaAtual itself.
    /// </summary>
    private bool _abrindo;

    public override async Task CarregarAsync()
    {
        // Set before anything else so the view can show the blocked state. Returning here skips
        // all loading, and Atualizar, Atalho and OnAbaChanged check the same flag.
        SemAcesso = !Sessao.PodeGerenciar;
        if (SemAcesso) return;
        _abrindo = true;
        try
        {
            await ExecutarAsync(async () =>
            {
                Sessao.ExigirGestao();
                // Order matters: GarantirPadroes runs before the lists are read, and the lists are
                // refreshed before the tab loads, because tabs read ContasAtivas, Planos and the
                // other lists from Pai.
                await Task.Run(FinanceiroServico.GarantirPadroes);
                await RecarregarCadastrosAsync();
                await AbaAtual.CarregarAsync();
            });
        }
        finally { _abrindo = false; }
    }

    internal async Task RecarregarCadastrosAsync()
    {
        var svc = new FinanceiroServico();
        // All six queries run in one background task on a single service instance. The properties
        // are assigned only after the await, back on the calling context.
        var (contas, planos, centros, fornecedores, clientes, neutros) = await Task.Run(() =>
            (svc.ListarContas(false).Select(c => c.Conta).ToList(), svc.ListarPlanos(incluirInativos: false),
             svc.ListarCentros(incluirInativos: false), svc.ListarFornecedores(), svc.ListarClientes(),
             svc.ObterPlanosNeutros()));
        Neutros = neutros;
        ContasAtivas = contas;
        Planos = planos;
        Centros = centros;
        Fornecedores = fornecedores;
        Clientes = clientes;
        OnPropertyChanged(nameof(ContasAtivas));
        OnPropertyChanged(nameof(Planos));
        // Conciliacao is told directly, after every list has been replaced.
        Conciliacao.CadastrosMudaram();
    }

    /// <summary>
    /// Gives the tabs access to ExecutarAsync; AbaFinanceiroViewModel.RecarregarComAtraso reloads
    /// through it.
    /// </summary>
    internal Task Executar(Func<Task> acao) => ExecutarAsync(acao);

    /// <summary>Ao trocar de aba, carrega os dados dela sozinha.</summary>
    partial void OnAbaChanged(int value)
    {
        // Fire-and-forget: the returned task is discarded.
        if (!_abrindo && !SemAcesso) _ = Executar(() => AbaAtual.CarregarAsync());
    }

    /// <summary>
    /// Reloads only the current tab; the shared lists are refreshed only by CarregarAsync.
    /// </summary>
    [RelayCommand] private Task Atualizar() => SemAcesso ? Task.CompletedTask : Executar(() => AbaAtual.CarregarAsync());

    /// <summary>Atalhos da referência: F2 (lançar no módulo atual), F6 (liquidar).</summary>
    [RelayCommand]
    private async Task Atalho(string? tecla)
    {
        if (SemAcesso) return;
        switch (tecla)
        {
            // On Pagar or Receber, the pattern binds the matching titles tab. On any other tab it
            // yields null and the next cases are tried, so F2 on Fluxo, Dre or Conciliacao does
            // nothing.
            case "F2" when (Aba == AbaPagar ? Pagar : Aba == AbaReceber ? Receber : null) is { } m:
                await m.NovoCommand.ExecuteAsync(null);
                break;
            case "F2" when Aba == AbaContas:
                await Contas.DespesaCommand.ExecuteAsync(null);
                break;
            case "F2" when Aba == AbaPlano:
                await Plano.NovoPlanoCommand.ExecuteAsync(null);
                break;
            // F6 works only on the two titles tabs and only when BaixarCommand can execute.
            // Otherwise, like any other key, it is ignored.
            case "F6" when (Aba == AbaPagar ? Pagar : Aba == AbaReceber ? Receber : null) is { } m
                && m.BaixarCommand.CanExecute(null):
                await m.BaixarCommand.ExecuteAsync(null);
                break;
        }
    }

    // ---- relatórios: salvar na pasta de saída e abrir ----

    internal async Task ExportarAsync(Relatorio r, string nomeBase, string formato)
    {
        var usuario = Sessao.Atual;
        // Each character invalid in a file name becomes '-', so "A/B" is saved as "A-B".
        var nomeSeguro = string.Concat(nomeBase.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        // The timestamp goes down to seconds, so repeated exports get distinct names unless two
        // happen within the same second.
        var arquivo = Path.Combine(RelatoriosViewModel.PastaRelatorios, $"{nomeSeguro}-{DateTime.Now:yyyy-MM-dd-HHmmss}.{formato}");
        // The session user is captured before this point. The background task therefore stamps and
        // audits with the user who started the export.
        await Task.Run(() =>
        {
            r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
            r.GeradoPor = usuario.Nome;
            Directory.CreateDirectory(RelatoriosViewModel.PastaRelatorios);
            // Any formato other than "pdf" is written as CSV.
            if (formato == "pdf") ExportadorPdf.Salvar(r, arquivo);
            else ExportadorCsv.Salvar(r, arquivo);
            Auditoria.Registrar(usuario.Id, "Relatório exportado", $"{r.Titulo} ({formato.ToUpperInvariant()}) · {r.Periodo}", "Desktop");
        });
        // Opens the file with its associated program. If that fails, only the saved path is shown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arquivo) { UseShellExecute = true }); }
        catch { Dialogo.Info("Arquivo salvo em:\n" + arquivo); }
    }

    // ---- normalização compartilhada pelas abas ----

    internal static DateOnly Dia(DateTime d) => DateOnly.FromDateTime(d);

    /// <summary>Períodos rápidos de data (hoje, semana, mês, trimestre, ano e os anteriores).</summary>
    internal static (DateTime de, DateTime ate)? PeriodoRapido(string qual)
    {
        var hoje = DateTime.Today;
        var inicioMes = new DateTime(hoje.Year, hoje.Month, 1);
        // Gives the first month of the current quarter: month 8 gives ((8-1)/3)*3+1 = 7, so the
        // quarter runs from July 1 to September 30.
        var inicioTri = new DateTime(hoje.Year, ((hoje.Month - 1) / 3) * 3 + 1, 1);
        // Both bounds are midnight dates and inclusive. "7" covers today plus six more days.
        // "mesPassado" on March 15 gives February 1 through the last day of February. An unknown
        // key returns null.
        return qual switch
        {
            "hoje" => (hoje, hoje),
            "7" => (hoje, hoje.AddDays(6)),
            "30" => (hoje, hoje.AddDays(29)),
            "90" => (hoje, hoje.AddDays(89)),
            "ultimos30" => (hoje.AddDays(-29), hoje),
            "mes" => (inicioMes, inicioMes.AddMonths(1).AddDays(-1)),
            "mesAteHoje" => (inicioMes, hoje),
            "proximo" => (inicioMes.AddMonths(1), inicioMes.AddMonths(2).AddDays(-1)),
            "mesPassado" => (inicioMes.AddMonths(-1), inicioMes.AddDays(-1)),
            "trimestre" => (inicioTri, inicioTri.AddMonths(3).AddDays(-1)),
            "ano" => (new DateTime(hoje.Year, 1, 1), new DateTime(hoje.Year, 12, 31)),
            "anoPassado" => (new DateTime(hoje.Year - 1, 1, 1), new DateTime(hoje.Year - 1, 12, 31)),
            _ => null,
        };
    }
}
