/*
 * Backs the devices page, which has three tabs: the device list with status, the event log, and
 * integration help. CarregarAsync reloads the device list from DispositivoServico on a worker
 * thread and rebuilds the list and event-filter collections, keeping the current choices. It also
 * reloads events when the log tab is open. Event loads are numbered through _versaoEventos so that
 * only the newest result reaches the screen. Test and actuation commands run through OperarAsync,
 * which shows a waiting message, calls Hub, reloads the list and restores the result. Token,
 * delete, purge and export commands finish by reloading the page.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Desktop.Perifericos;
using PrireFen.Desktop.Views;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Dispositivos integrados do comércio (cancelas, relés, sensores, balança e gaveta): cadastro, teste de integração, acionamento manual, log de eventos e tokens de integração.</summary>
public partial class DispositivosViewModel : PaginaViewModel
{
    private readonly DispositivoServico _servico = new();
    /// <summary>
    /// Incremented by every event load; a load whose captured number no longer matches discards its
    /// rows, its error and its reset of CarregandoEventos.
    /// </summary>
    private int _versaoEventos;
    /// <summary>
    /// True while FiltrosDispositivo is being rebuilt, so reassigning FiltroDispositivo there does
    /// not start an event load.
    /// </summary>
    private bool _montandoFiltros;

    public ObservableCollection<DispositivoLinha> Itens { get; } = [];
    public ObservableCollection<EventoLinha> Eventos { get; } = [];
    public ObservableCollection<FiltroDispositivo> FiltrosDispositivo { get; } = [];

    [ObservableProperty] private int _aba;          // 0=Dispositivos, 1=Eventos, 2=Integração
    [ObservableProperty] private DispositivoLinha? _selecionado;
    [ObservableProperty] private bool _operando;
    [ObservableProperty] private string? _resultadoTexto;
    [ObservableProperty] private bool? _resultadoOk;
    [ObservableProperty] private string _rodape = "";

    // ---- Eventos ----
    [ObservableProperty] private FiltroDispositivo? _filtroDispositivo;
    [ObservableProperty] private DateTime _de = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime _ate = DateTime.Today;
    [ObservableProperty] private bool _somenteFalhas;
    [ObservableProperty] private string _buscaEventos = "";
    [ObservableProperty] private string _rodapeEventos = "";
    [ObservableProperty] private bool _carregandoEventos;

    public override string Titulo => "Dispositivos";
    public override string Descricao => "Cancelas, relés, sensores, balança e gaveta";
    public string Computador => TextoTela.SemQuebra(Sessao.Terminal);
    /// <summary>
    /// The setters act only on true, so a radio button being unchecked leaves Aba alone and the
    /// newly checked one sets it.
    /// </summary>
    public bool AbaLista { get => Aba == 0; set { if (value) Aba = 0; } }
    public bool AbaEventos { get => Aba == 1; set { if (value) Aba = 1; } }
    public bool AbaAjuda { get => Aba == 2; set { if (value) Aba = 2; } }
    public bool TemSelecionado => Selecionado != null;
    public string UrlEventoSelecionado => Selecionado != null ? DispositivoTokenWindow.UrlEvento(Selecionado.Id).Url : "";
    /// <summary>
    /// Builds a template by taking the URL for id 0 and swapping its "/0/" path segment for
    /// "/{id}/".
    /// </summary>
    public string UrlEventos => DispositivoTokenWindow.UrlEvento(0).Url.Replace("/0/", "/{id}/");
    public string ResultadoSituacao => ResultadoOk switch { true => "ok", false => "erro", null => "info" };

    /// <summary>
    /// Entering tab 1 starts an event load without awaiting it; entering tab 2 refreshes the
    /// template URL.
    /// </summary>
    partial void OnAbaChanged(int value)
    {
        OnPropertyChanged(nameof(AbaLista));
        OnPropertyChanged(nameof(AbaEventos));
        OnPropertyChanged(nameof(AbaAjuda));
        if (value == 1) _ = CarregarEventosAsync();
        if (value == 2) OnPropertyChanged(nameof(UrlEventos));
    }

    /// <summary>
    /// Clearing the result keeps one device's test outcome from appearing next to another;
    /// OperarAsync saves and restores it around its reload for this reason.
    /// </summary>
    partial void OnSelecionadoChanged(DispositivoLinha? value)
    {
        OnPropertyChanged(nameof(TemSelecionado));
        OnPropertyChanged(nameof(UrlEventoSelecionado));
        ResultadoTexto = null;
    }
    partial void OnResultadoOkChanged(bool? value) => OnPropertyChanged(nameof(ResultadoSituacao));
    /// <summary>
    /// Each filter change reloads events only while the log tab is visible; rapid changes start
    /// several loads, and the version counter keeps only the last.
    /// </summary>
    partial void OnDeChanged(DateTime value) { if (Aba == 1) _ = CarregarEventosAsync(); }
    partial void OnAteChanged(DateTime value) { if (Aba == 1) _ = CarregarEventosAsync(); }
    /// <summary>
    /// Also ignores null and the assignment made while the filter list is rebuilt.
    /// </summary>
    partial void OnFiltroDispositivoChanged(FiltroDispositivo? value) { if (Aba == 1 && !_montandoFiltros && value != null) _ = CarregarEventosAsync(); }
    partial void OnSomenteFalhasChanged(bool value) { if (Aba == 1) _ = CarregarEventosAsync(); }
    partial void OnBuscaEventosChanged(string value) { if (Aba == 1) _ = CarregarEventosAsync(); }

    public override async Task CarregarAsync()
    {
        await ExecutarAsync(async () =>
        {
            await RecarregarListaAsync();
            if (Aba == 1) await CarregarEventosAsync();
        });
    }

    /// <summary>
    /// Selection is kept by Id across the rebuild; if that device is gone it falls back to the
    /// first item, or to null when the list is empty.
    /// </summary>
    private async Task RecarregarListaAsync()
    {
        var linhas = await Task.Run(() => _servico.ListarComStatus());
        var antigoId = Selecionado?.Id;

        Itens.Clear();
        foreach (var l in linhas) Itens.Add(new DispositivoLinha(l.Dispositivo, l.UltimoEvento));
        Selecionado = Itens.FirstOrDefault(i => i.Id == antigoId) ?? Itens.FirstOrDefault();

        // Filtro de eventos: recarrega a lista de dispositivos preservando o escolhido
        var filtroId = FiltroDispositivo?.Id;
        _montandoFiltros = true;
        FiltrosDispositivo.Clear();
        // The first entry has a null Id, meaning every device, so FiltrosDispositivo[0] always
        // exists as a fallback.
        FiltrosDispositivo.Add(new FiltroDispositivo(null, "Todos os dispositivos"));
        foreach (var l in linhas) FiltrosDispositivo.Add(new FiltroDispositivo(l.Dispositivo.Id, l.Dispositivo.Nome));
        try { FiltroDispositivo = FiltrosDispositivo.FirstOrDefault(f => f.Id == filtroId) ?? FiltrosDispositivo[0]; }
        finally { _montandoFiltros = false; }

        // Example: 5 devices, 3 active here, 1 failing gives "5 dispositivo(s) · 3 ativo(s) para
        // este computador (…) · 1 com falha no último evento".
        var comFalha = Itens.Count(i => i.Situacao == "erro");
        var paraMim = Itens.Count(i => i.Ativo && i.DesteComputador);
        var semCaixa = Itens.Count(i => i.Ativo && i.SemCaixa);
        Rodape = Itens.Count == 0 ? "" :
            $"{Itens.Count} dispositivo(s) · {paraMim} ativo(s) para este computador ({Computador})" +
            (comFalha > 0 ? $" · {comFalha} com falha no último evento" : "") +
            // Gaveta/balança sem computador do caixa não entram na venda.
            (semCaixa > 0 ? $" · {semCaixa} gaveta(s)/balança(s) sem computador do caixa (não usadas pelo PDV — edite e defina)" : "");
    }

    private async Task CarregarEventosAsync()
    {
        // Filter values are copied before any await so the query uses one consistent set even if
        // the user edits them meanwhile.
        var versao = ++_versaoEventos;
        var de = De;
        var ate = Ate;
        var dispositivoId = FiltroDispositivo?.Id;
        var soFalhas = SomenteFalhas;
        var busca = BuscaEventos;

        // An inverted range only sets the footer and leaves the current rows; the version was
        // already bumped, so older loads still in flight are discarded.
        if (ate < de)
        {
            RodapeEventos = "A data final é anterior à inicial.";
            return;
        }
        CarregandoEventos = true;
        try
        {
            // The query is capped at 2000 rows.
            var lista = await Task.Run(() => _servico.ListarEventos(de, ate, dispositivoId, soFalhas, busca, 2000));
            if (versao != _versaoEventos) return; // chegou uma carga mais nova

            Eventos.Clear();
            foreach (var e in lista) Eventos.Add(e);
            var falhas = lista.Count(e => !e.Sucesso);
            // Reaching the 2000 cap adds "(mostrando os 2000 mais recentes)" because the list is
            // then truncated.
            RodapeEventos = lista.Count == 0 ? "" :
                $"{lista.Count} evento(s){(lista.Count >= 2000 ? " (mostrando os 2000 mais recentes)" : "")} · {falhas} falha(s)";
        }
        catch (Exception ex)
        {
            // Only the newest load reports errors and clears the loading flag, so a stale one
            // cannot hide a newer load's progress.
            if (versao == _versaoEventos) Dialogo.Erro(ex);
        }
        finally
        {
            if (versao == _versaoEventos) CarregandoEventos = false;
        }
    }

    [RelayCommand]
    private Task Atualizar() => CarregarAsync();

    [RelayCommand]
    private async Task Novo()
    {
        // Only administrators may create devices. The method stops if the window fails to open or
        // nothing is saved.
        if (!Sessao.EhAdministrador) { Dialogo.Info("Somente administradores podem configurar dispositivos."); return; }
        var salvou = false;
        if (!Dialogo.Tentar(() => salvou = DispositivoWindow.Abrir(null)) || !salvou) return;
        await CarregarAsync();
        // After reloading, it selects the item with the highest Id, or keeps the current selection
        // if the list is empty.
        Selecionado = Itens.OrderByDescending(i => i.Id).FirstOrDefault() ?? Selecionado;
    }

    [RelayCommand]
    private async Task Editar()
    {
        var s = Selecionado;
        if (s == null) return;
        var salvou = false;
        // The list is reloaded even when opening the window failed, as well as after a save.
        if (!Dialogo.Tentar(() => salvou = DispositivoWindow.Abrir(s.Id))) { await CarregarAsync(); return; }
        if (salvou) await CarregarAsync();
    }

    [RelayCommand]
    private async Task Testar()
    {
        var s = Selecionado;
        if (s == null || Operando) return;

        // Devices without a connection only send events, so the test just explains the URL and
        // header they must use.
        if (!s.TemConexao)
        {
            MostrarResultado(null, $"\"{s.Nome}\" não recebe comandos: ele envia eventos para {UrlEventoSelecionado} com o cabeçalho X-Token.");
            return;
        }

        // Actuatable devices need confirmation because the test drives the real hardware.
        if (s.Acionavel)
        {
            var pergunta = s.Dispositivo.Tipo == TipoDispositivo.Gaveta
                ? "O teste abre a gaveta de verdade. Continuar?"
                : $"O teste envia o comando de verdade para \"{s.Nome}\" ({s.TipoTexto.ToLowerInvariant()}). Continuar?";
            if (!Dialogo.Confirmar(pergunta)) return;
        }

        // The device is re-read by Id on a worker thread; if it was deleted meanwhile, the thrown
        // RegraNegocioException becomes a failure result in OperarAsync.
        await OperarAsync(s, "Testando… aguarde a resposta do dispositivo.",
            async () => await Hub.TestarAsync(await Task.Run(() => _servico.Obter(s.Id))
                                              ?? throw new RegraNegocioException("Dispositivo não encontrado (pode ter sido excluído)."),
                                              Sessao.UsuarioId));
    }

    [RelayCommand]
    private async Task Acionar(DispositivoLinha? linha)
    {
        // The row parameter lets a button inside a list row act on that row; without it the
        // selection is used.
        var s = linha ?? Selecionado;
        if (s == null || Operando) return;
        if (!s.Acionavel) { Dialogo.Info("\"" + s.Nome + "\" não é um dispositivo acionável (cancela, relé, catraca ou gaveta com conexão)."); return; }
        if (!s.Ativo) { Dialogo.Info("\"" + s.Nome + "\" está inativo. Ative-o no cadastro para acionar."); return; }

        // Acionamento manual exige motivo e fica registrado no log do dispositivo — e na auditoria
        var dig = PromptWindow.Pedir(s.AcaoTexto + " — " + s.Nome,
            "Abertura manual: informe o motivo. Fica registrado no log do dispositivo e na auditoria, com o seu usuário.",
            null, "MOTIVO *");
        var motivo = dig?.Texto;
        // A null answer, meaning the prompt was cancelled, aborts the actuation.
        if (motivo == null) return;
        // The reason is cut to 200 characters before any supervisor note is appended, so the final
        // text can be longer.
        if (motivo.Length > 200) motivo = motivo[..200];

        // Operador sem permissão: o supervisor autoriza e o motivo fica anotado com quem liberou
        if (!Sessao.EhAdministrador)
        {
            // A null return means permission was not granted. If another user authorised it, that
            // user's id is noted, e.g. " (liberado pelo supervisor #7)".
            var liberou = Autorizacao.SolicitarPermissao(new PermissaoChave("dispositivo.acionar"), "Acionar dispositivo", s.Nome + " — " + motivo);
            if (liberou is null) return;
            if (liberou != Sessao.UsuarioId) motivo += $" (liberado pelo supervisor #{liberou})";
        }

        // Selecting the acted-on device makes the result panel refer to it; this also clears any
        // previous result.
        Selecionado = s;
        await OperarAsync(s, "Enviando comando…",
            () => Hub.AcionarDetalhadoAsync(s.Id, motivo!, Sessao.UsuarioId, "Desktop"));
    }

    /// <summary>
    /// Operando blocks re-entry, since Testar and Acionar return early while it is set. Any
    /// exception becomes a failure result rather than a dialog.
    /// </summary>
    private async Task OperarAsync(DispositivoLinha s, string aguarde, Func<Task<ResultadoDispositivo>> acao)
    {
        Operando = true;
        MostrarResultado(null, aguarde);
        try
        {
            var r = await acao();
            MostrarResultado(r.Sucesso, r.Mensagem);
        }
        catch (RegraNegocioException ex) { MostrarResultado(false, ex.Message); }
        catch (Exception ex) { MostrarResultado(false, "Erro inesperado: " + ex.GetBaseException().Message); }
        finally { Operando = false; }

        // Recarregar a lista troca o selecionado (e limpa o resultado): restaura-o se ainda é o mesmo dispositivo
        var texto = ResultadoTexto;
        var ok = ResultadoOk;
        // The reload reassigns Selecionado, which can clear the result, so the text and status
        // were captured just before it.
        try { await RecarregarListaAsync(); } catch { /* lista desatualizada não cancela o resultado */ }
        // The result is restored only if the same device is still selected after the reload.
        if (Selecionado?.Id == s.Id) MostrarResultado(ok, texto ?? "");

        // Reflete o acionamento/teste recém-gravado na aba Eventos (que é o log do equipamento) — em
        // vez de o usuário ter de recarregar para conferir. Falha escondida = cancela que não abre.
        if (Aba == 1) _ = CarregarEventosAsync();
    }

    /// <summary>
    /// ResultadoSituacao is raised explicitly because OnResultadoOkChanged does not fire when ok
    /// equals the previous value.
    /// </summary>
    private void MostrarResultado(bool? ok, string texto)
    {
        ResultadoOk = ok;
        ResultadoTexto = texto;
        OnPropertyChanged(nameof(ResultadoSituacao));
    }

    // ---------------------------------------------------------------- tokens de integração

    [RelayCommand]
    private async Task GerarToken()
    {
        var s = Selecionado;
        if (s == null) return;
        // Confirmation is asked only when a token already exists, since generating a new one
        // invalidates it.
        if (s.TemToken && !Dialogo.Confirmar("Gerar um novo token para \"" + s.Nome + "\"? " +
                                             "O token atual deixa de funcionar imediatamente e o equipamento precisa ser reconfigurado."))
            return;

        string? token = null;
        await ExecutarAsync(async () => token = await Task.Run(() => _servico.GerarToken(s.Id, Sessao.UsuarioId)));
        if (token == null) return; // erro já exibido

        // The token is shown in its own window here; afterwards the page only reloads.
        DispositivoTokenWindow.Mostrar(s.Dispositivo, token);
        await CarregarAsync();
    }

    [RelayCommand]
    private async Task RevogarToken()
    {
        var s = Selecionado;
        if (s == null || !s.TemToken) return;
        if (!Dialogo.Confirmar("Revogar o token de \"" + s.Nome + "\"? Os eventos enviados por ele passam a ser recusados.")) return;

        // The page reloads even if revocation failed, so the displayed token state matches the
        // service.
        await ExecutarAsync(async () => await Task.Run(() => _servico.RevogarToken(s.Id, Sessao.UsuarioId)));
        await CarregarAsync();
    }

    // ---------------------------------------------------------------- excluir e copiar

    [RelayCommand]
    private async Task Excluir()
    {
        var s = Selecionado;
        if (s == null) return;
        if (!Dialogo.Confirmar("Excluir o dispositivo \"" + s.Nome + "\"?\n\n" +
                              "O histórico de eventos dele também será apagado e as regras de sensores que o acionavam serão removidas. " +
                              "Para só parar de usar, prefira desmarcar \"Dispositivo ativo\" no cadastro."))
            return;

        var ok = false;
        // ok turns true only after the service returns, so a failed delete skips the cache
        // invalidation and reload.
        await ExecutarAsync(async () => { await Task.Run(() => _servico.Excluir(s.Id, Sessao.UsuarioId)); ok = true; });
        if (!ok) return;

        Hub.InvalidarCache();
        // Clearing the selection lets the reload fall back to the first remaining device.
        Selecionado = null;
        await CarregarAsync();
    }

    [RelayCommand]
    private void CopiarUrl()
    {
        if (Selecionado == null) return;
        try
        {
            // If writing to the clipboard throws, the URL is shown in a dialog instead so it can
            // still be copied.
            System.Windows.Clipboard.SetText(UrlEventoSelecionado);
            MostrarResultado(true, "Endereço copiado para a área de transferência.");
        }
        catch { Dialogo.Info(UrlEventoSelecionado); }
    }

    [RelayCommand]
    private void VerEventos()
    {
        var s = Selecionado;
        // The filter is set before switching tabs, so the tab change triggers the single load. If
        // the device is missing from the filters, the null result is ignored by the filter
        // handler.
        if (s != null) FiltroDispositivo = FiltrosDispositivo.FirstOrDefault(f => f.Id == s.Id);
        Aba = 1;
    }

    [RelayCommand]
    private Task AtualizarEventos() => CarregarEventosAsync();

    [RelayCommand]
    private void PeriodoEventos(string? qual)
    {
        // Ranges include today, so "7" spans today minus 6 through today. Any other value,
        // including null, gives 90 days.
        var hoje = DateTime.Today;
        (De, Ate) = qual switch
        {
            "hoje" => (hoje, hoje),
            "7" => (hoje.AddDays(-6), hoje),
            "30" => (hoje.AddDays(-29), hoje),
            _ => (hoje.AddDays(-89), hoje)
        };
    }

    [RelayCommand]
    private async Task Purgar()
    {
        var dig = PromptWindow.Pedir("Limpar eventos antigos",
            "Apaga do log os eventos de todos os dispositivos mais antigos que o número de dias informado. A auditoria do sistema não é afetada.",
            "MANTER OS EVENTOS DOS ÚLTIMOS (DIAS)");
        // A cancelled prompt or an empty value stops the purge.
        if (dig?.Valor == null) return;
        var dias = dig.Value.Valor.Value;
        // Only whole numbers from 1 to 3650 pass; for example, 30.5 or 0 are rejected.
        if (dias != decimal.Truncate(dias) || dias < 1 || dias > 3650)
        {
            Dialogo.Info("Informe um número inteiro de dias entre 1 e 3650.");
            return;
        }
        if (!Dialogo.Confirmar($"Apagar definitivamente os eventos com mais de {(int)dias} dia(s)? Esta ação não pode ser desfeita.")) return;

        // n stays -1 if the operation fails, which tells a failure apart from zero rows deleted.
        var n = -1;
        await ExecutarAsync(async () => n = await Task.Run(() => _servico.PurgarEventos((int)dias, Sessao.UsuarioId)));
        if (n < 0) return;
        Dialogo.Info(n == 0 ? "Nenhum evento antigo para apagar." : $"{n} evento(s) apagado(s).");
        await CarregarAsync();
    }

    [RelayCommand] private Task ExportarCsv() => ExportarAsync("csv");
    [RelayCommand] private Task ExportarPdf() => ExportarAsync("pdf");

    private async Task ExportarAsync(string formato)
    {
        // The export uses the rows already loaded, so it is also limited to 2000 and does not
        // re-query.
        if (Eventos.Count == 0) { Dialogo.Info("Não há eventos no filtro atual para exportar."); return; }

        var r = new Relatorio
        {
            Titulo = "Eventos de dispositivos",
            Periodo = De == Ate ? $"{De:dd/MM/yyyy}" : $"{De:dd/MM/yyyy} a {Ate:dd/MM/yyyy}",
            GeradoPor = Sessao.Usuario?.Nome ?? ""
        };
        r.Colunas.AddRange([new Coluna("Data/hora", Formato.DataHora, 1.3), new Coluna("Dispositivo", Formato.Texto, 1.6),
                            new Coluna("Tipo", Formato.Texto, .9), new Coluna("Situação", Formato.Texto, .7),
                            new Coluna("Detalhes", Formato.Texto, 4), new Coluna("Usuário", Formato.Texto, 1.2)]);
        foreach (var e in Eventos) r.Linhas.Add([e.CriadoEm, e.Dispositivo, e.Tipo, e.Situacao, e.Detalhes, e.Usuario]);
        r.Resumo.Add(("Eventos", Eventos.Count.ToString()));
        r.Resumo.Add(("Falhas", Eventos.Count(e => !e.Sucesso).ToString()));
        // The device summary line is added only when a specific device is filtered.
        if (FiltroDispositivo?.Id != null) r.Resumo.Add(("Dispositivo", FiltroDispositivo.Nome));

        var pasta = RelatoriosViewModel.PastaRelatorios;
        // The folder is created first so the save dialog can open in it.
        Directory.CreateDirectory(pasta);
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            InitialDirectory = pasta,
            FileName = $"eventos-dispositivos-{De:yyyy-MM-dd}-a-{Ate:yyyy-MM-dd}.{formato}",
            Filter = formato == "pdf" ? "PDF (*.pdf)|*.pdf" : "CSV para Excel (*.csv)|*.csv"
        };
        if (dlg.ShowDialog() != true) return;

        var caminho = dlg.FileName;
        await ExecutarAsync(async () =>
        {
            await Task.Run(() =>
            {
                // The company name is read on the worker thread together with the file write.
                r.Empresa = new ConfiguracaoServico().Obter("empresa.nome") ?? "";
                if (formato == "pdf") ExportadorPdf.Salvar(r, caminho);
                else ExportadorCsv.Salvar(r, caminho);
            });
            // The audit entry runs after the file write in the same block, so a failed save is not
            // recorded.
            Auditoria.Registrar(Sessao.UsuarioId, "Relatório exportado", $"{r.Titulo} ({formato.ToUpperInvariant()}) · {r.Periodo}", "Desktop");

            if (Dialogo.Confirmar("Arquivo salvo em:\n" + caminho + "\n\nAbrir agora?"))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
        });
    }
}
