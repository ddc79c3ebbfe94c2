/*
 * Drives one tab for either accounts payable or accounts receivable. It holds the filter state,
 * loads the installment rows and a summary off the UI thread, and loads the payments of the
 * selected row. Filter changes schedule a delayed reload through RecarregarComAtraso. While
 * _ajustando is set, those reloads are suppressed, so Periodo and LimparFiltros can change several
 * filters and trigger one reload. Header commands open windows and reload through Pai.Executar
 * when the window returns true. A version counter keeps a slow payment query for an earlier
 * selection from overwriting the current one.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Aba compartilhada de contas a pagar e a receber: a mesma tela, com os rótulos, o
/// cadastro e as regras de cada lado — <c>TipoTitulo</c> decide o que muda.
/// </summary>
public partial class TitulosFinanceiroViewModel : AbaFinanceiroViewModel
{
    /// <summary>Máximo de títulos trazidos por consulta.</summary>
    private const int Limite = 3000;

    /// <summary>
    /// Only the paid option's label depends on the side; every other situation option is the same
    /// for both tabs.
    /// </summary>
    public TitulosFinanceiroViewModel(FinanceiroViewModel pai, TipoTitulo tipo) : base(pai)
    {
        Tipo = tipo;
        Situacoes =
        [
            new OpcaoSituacao("Em aberto", SituacaoFiltroTitulo.EmAberto),
            new OpcaoSituacao("Só abertos (sem baixa)", SituacaoFiltroTitulo.Aberto),
            new OpcaoSituacao("Parciais", SituacaoFiltroTitulo.Parcial),
            new OpcaoSituacao(tipo == TipoTitulo.Pagar ? "Pagos" : "Recebidos",
                SituacaoFiltroTitulo.Pago),
            new OpcaoSituacao("Cancelados", SituacaoFiltroTitulo.Cancelado),
            new OpcaoSituacao("Todos", SituacaoFiltroTitulo.Todos),
        ];
        // Assigning the backing field instead of the generated property keeps OnSituacaoChanged
        // from running during construction.
        _situacao = Situacoes[0];
    }

    /// <summary>Qual dos lados da aba.</summary>
    public TipoTitulo Tipo { get; }

    /// <summary>Lado "pagar" — muda rótulo, cabeçalho, cadastro e entradas.</summary>
    public bool EhPagar => Tipo == TipoTitulo.Pagar;

    /// <summary>
    /// Tipo is get-only, so these labels are fixed for the instance's lifetime and never need
    /// change notification.
    /// </summary>
    public string TextoNovo => EhPagar ? "Nova conta a pagar" : "Nova conta a receber";
    public string TextoBaixar => EhPagar ? "Pagar" : "Receber";
    public string TextoQuitado => EhPagar ? "PAGO" : "RECEBIDO";
    public string RotuloPessoa => EhPagar ? "FORNECEDOR / FAVORECIDO" : "CLIENTE";
    public string TextoVazio => EhPagar
        ? "Nenhuma conta a pagar encontrada"
        : "Nenhuma conta a receber encontrada";

    public string TextoBusca => EhPagar
        ? "Descrição, fornecedor ou documento"
        : "Descrição, cliente ou documento";

    /// <summary>
    /// Falls back to "este mês" while Resumo is null; for the pay side that yields "PAGO — ESTE
    /// MÊS". The attribute on _resumo re-raises this property whenever the summary changes.
    /// </summary>
    public string TituloQuitadoPeriodo =>
        ((EhPagar ? "Pago" : "Recebido") + " — " + (Resumo?.RotuloPeriodo ?? "este mês"))
        .ToUpper(CultureInfo.GetCultureInfo("pt-BR"));

    // --- filtros --------------------------------------------------------------------

    public IReadOnlyList<OpcaoSituacao> Situacoes { get; }

    [ObservableProperty] private OpcaoSituacao _situacao;
    [ObservableProperty] private string _busca = "";
    [ObservableProperty] private DateTime? _de, _ate;
    [ObservableProperty] private bool _somenteVencidos;

    /// <summary>
    /// While true, filter setters do not schedule reloads; Periodo and LimparFiltros set it around
    /// their batches of assignments.
    /// </summary>
    private bool _ajustando;

    /// <summary>Filtros recarregam com um pequeno atraso; a busca espera um pouco mais.</summary>
    partial void OnSituacaoChanged(OpcaoSituacao value) => Filtrou();
    /// <summary>
    /// Search waits 350 instead of 250 and checks only _ajustando, not Carregado.
    /// </summary>
    partial void OnBuscaChanged(string value) { if (!_ajustando) RecarregarComAtraso(350); }
    partial void OnDeChanged(DateTime? value) => Filtrou();
    partial void OnAteChanged(DateTime? value) => Filtrou();
    partial void OnSomenteVencidosChanged(bool value) => Filtrou();

    private void Filtrou()
    {
        // Carregado turns true only at the end of CarregarAsync, so filter changes before the
        // first load queue nothing.
        if (_ajustando || !Carregado) return;
        RecarregarComAtraso(250);
    }

    /// <summary>Os filtros como o serviço entende — mesma conversão da lista e da exportação.</summary>
    private FiltroTitulos Filtro() => new()
    {
        Tipo = Tipo,
        Situacao = Situacao.Valor,
        Busca = Busca,
        VencimentoDe = De is { } de ? FinanceiroViewModel.Dia(de) : null,
        VencimentoAte = Ate is { } ate ? FinanceiroViewModel.Dia(ate) : null,
        SomenteVencidos = SomenteVencidos,
        Limite = Limite,
    };

    // --- listagem -------------------------------------------------------------------

    /// <summary>As parcelas na tela — uma linha por parcela.</summary>
    public ObservableCollection<TituloLinha> Itens { get; } = [];
    /// <summary>
    /// Filled by CarregarBaixasAsync with the payments of the selected installment and cleared when
    /// nothing is selected.
    /// </summary>
    public ObservableCollection<BaixaLinha> Baixas { get; } = [];

    /// <summary>
    /// Changing the selection re-evaluates whether Baixar, Editar and Cancelar can run and raises
    /// TemSelecionado.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BaixarCommand), nameof(EditarCommand), nameof(CancelarCommand))]
    [NotifyPropertyChangedFor(nameof(TemSelecionado))]
    private TituloLinha? _selecionado;

    public bool TemSelecionado => Selecionado is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TituloQuitadoPeriodo))]
    private ResumoTitulos? _resumo;

    [ObservableProperty] private string _rodape = "";
    [ObservableProperty] private bool _carregado;

    /// <summary>Consulta títulos e resumo fora da thread da tela.</summary>
    public override async Task CarregarAsync()
    {
        // The filter is read on the UI thread before Task.Run, so the background work sees the
        // values as they were at call time. The summary receives only the side and the due-date
        // range, not situation, search or overdue flag.
        var filtro = Filtro();
        var (itens, resumo) = await Task.Run(() => (Servico.ListarTitulos(filtro), Servico.Resumo(Tipo, filtro.VencimentoDe, filtro.VencimentoAte)));

        // Rebuilding the list replaces the row objects, so the selection is remembered by Id and
        // looked up again afterwards.
        var marcado = Selecionado?.Id;
        Itens.Clear();
        foreach (var item in itens) Itens.Add(item);
        Resumo = resumo;

        // The new row object triggers OnSelecionadoChanged, which reloads its payments; if the Id
        // is gone, the selection becomes null.
        Selecionado = marcado is null ? null : Itens.FirstOrDefault(i => i.Id == marcado);
        if (Selecionado is null) Baixas.Clear();

        // Two rows with values 100 and 50 and balances 0 and 50 give a count of 2, value 150 and
        // open balance 50. The extra note appears once the row count reaches Limite, because the
        // service stops there.
        Rodape = Itens.Count == 0 ? ""
            : $"{Itens.Count:N0} título(s) · valor {Itens.Sum(i => i.Valor):C2} " +
              $"· saldo em aberto {Itens.Sum(i => i.Saldo):C2}"
              + (Itens.Count >= Limite ? $" · mostrando os primeiros {Limite:N0}: refine os filtros" : "");

        Carregado = true;
    }

    /// <summary>
    /// As baixas do título marcado. Uma alteração por vez cancela a anterior.
    /// </summary>
    private int _versaoBaixas;
    /// <summary>
    /// The returned task is discarded; CarregarBaixasAsync catches its own exceptions.
    /// </summary>
    partial void OnSelecionadoChanged(TituloLinha? value) => _ = CarregarBaixasAsync(value);

    private async Task CarregarBaixasAsync(TituloLinha? t)
    {
        // The counter also advances for a null selection, so a pending query for the previous row
        // is dropped.
        var versao = ++_versaoBaixas;
        if (t is null)
        {
            Baixas.Clear();
            return;
        }

        try
        {
            var itens = await Task.Run(() => Servico.ListarBaixas(t.Id));
            if (versao != _versaoBaixas) return; // outro título marcado enquanto isto corria
            Baixas.Clear();
            foreach (var item in itens) Baixas.Add(item);
        }
        catch (Exception ex)
        {
            // On failure the error is shown and Baixas keeps whatever it held before.
            Dialogo.Erro(ex);
        }
    }

    // --- ações do cabeçalho ---------------------------------------------------------

    private bool PodeBaixar() => Selecionado is { EmAberto: true, Saldo: > 0 };
    private bool PodeEditar() => Selecionado is { EmAberto: true };
    /// <summary>
    /// Cancelling requires the status to be exactly EmAberto and nothing paid, so any recorded
    /// payment blocks it.
    /// </summary>
    private bool PodeCancelar() => Selecionado is { Status: StatusTitulo.EmAberto, ValorPago: 0 };

    [RelayCommand]
    private async Task Novo()
    {
        // Passing null opens an empty form for a new title; the list reloads only when the window
        // reports a save.
        if (Janela(() => Views.FinanceiroTituloWindow.Abrir(Tipo, null,
            Pai.Planos, Pai.Centros, Pai.Fornecedores, Pai.Clientes)))
            await Pai.Executar(CarregarAsync);
    }

    [RelayCommand(CanExecute = nameof(PodeEditar))]
    private async Task Editar()
    {
        if (Selecionado is { } t && Janela(() => Views.FinanceiroTituloWindow.Abrir(Tipo, t,
            Pai.Planos, Pai.Centros, Pai.Fornecedores, Pai.Clientes)))
            await Pai.Executar(CarregarAsync);
    }

    [RelayCommand(CanExecute = nameof(PodeBaixar))]
    private async Task Baixar()
    {
        // After the reload, the explicit payment load advances the version, so a load started by
        // the reselection in CarregarAsync is discarded.
        if (Selecionado is { } t && Janela(() => Views.FinanceiroBaixaWindow.Abrir(t, Pai.ContasAtivas)))
        {
            await Pai.Executar(CarregarAsync);
            await CarregarBaixasAsync(Selecionado);
        }
    }

    [RelayCommand(CanExecute = nameof(PodeCancelar))]
    private async Task Cancelar()
    {
        if (Selecionado is not { } t) return;

        // n holds the number of cancelled installments the window returns; it stays 0 if the
        // window aborts or Dialogo.Tentar handles an error.
        var n = 0;
        Dialogo.Tentar(() => n = Views.FinanceiroCancelarWindow.Abrir(t));
        if (n == 0) return;

        if (n > 1) Dialogo.Info($"{n} parcelas canceladas.");
        await Pai.Executar(CarregarAsync);
    }

    [RelayCommand]
    private async Task Estornar(BaixaLinha? b)
    {
        // Payments already reversed are ignored, and a selected title is required.
        if (b is null || b.Estornada || Selecionado is not { } t) return;
        // The user id is read before the lambda runs on a worker thread.
        var usuario = Sessao.UsuarioId;
        if (!Janela(() => Views.FinanceiroMotivoWindow.Pedir(
            "Estornar baixa",
            $"Baixa de {b.Data:dd/MM/yyyy} · {b.Valor:C2} · {b.Conta}. O valor volta a ficar em aberto no título e um lançamento inverso é feito na conta.",
            "Estornar", motivo => Task.Run(() => Servico.Estornar(b.Id, motivo, usuario)))))
            return;

        await Pai.Executar(CarregarAsync);
        // Looks up the title by Id in the fresh list; if it no longer passes the filters, null
        // clears Baixas.
        await CarregarBaixasAsync(Itens.FirstOrDefault(i => i.Id == t.Id));
    }

    // --- período rápido e limpar ----------------------------------------------------

    [RelayCommand]
    private void Periodo(string qual)
    {
        _ajustando = true;
        try
        {
            if (qual == "todos") { De = null; Ate = null; }
            else if (qual == "vencidos")
            {
                De = null;
                Ate = null;
                SomenteVencidos = true;
                Situacao = Situacoes[0];
            }
            else if (FinanceiroViewModel.PeriodoRapido(qual) is var (inicio, fim))
            {
                De = inicio;
                Ate = fim;
                SomenteVencidos = false;
            }
        }
        finally
        {
            _ajustando = false;
        }
        RecarregarComAtraso(0);
    }

    [RelayCommand]
    private void LimparFiltros()
    {
        // Resets every filter to its default under _ajustando, then reloads once without delay.
        _ajustando = true;
        try
        {
            Busca = "";
            De = null;
            Ate = null;
            SomenteVencidos = false;
            Situacao = Situacoes[0];
        }
        finally
        {
            _ajustando = false;
        }
        RecarregarComAtraso(0);
    }

    [RelayCommand]
    private Task Exportar(string? formato)
    {
        // Exports the rows already on screen, not a new query, so the output is capped at Limite
        // like the list.
        return Pai.Executar(async () =>
        {
            if (Itens.Count == 0) throw new RegraNegocioException("Não há títulos na lista para exportar.");
            // With only one date set, the other side of "a" prints empty.
            var filtros = Situacao.Nome
                + (De is not null || Ate is not null ? $" · vencimento {De:dd/MM/yyyy} a {Ate:dd/MM/yyyy}" : "")
                + (SomenteVencidos ? " · só vencidos" : "")
                + (string.IsNullOrWhiteSpace(Busca) ? "" : $" · busca \"{Busca.Trim()}\"");
            var rel = FinanceiroServico.RelatorioTitulos(Tipo, Itens.ToList(), filtros);
            await Pai.ExportarAsync(rel, EhPagar ? "contas-a-pagar" : "contas-a-receber", formato);
        });
    }
}
