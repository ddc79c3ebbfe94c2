/*
 * Registers fuel dispensings at the selected nozzle. It also keeps a queue of pending dispensings
 * for charging, cancels or converts entries under supervisor authorization, searches and exports
 * history to CSV, and loads tank levels and the day's tank measurements. Service calls on _s run
 * through Task.Run, and the bound ObservableCollections are refilled after each await. Every
 * reload captures the selected or marked ids first, then rebuilds the collections and restores
 * those choices by id. Charging is handed to Navegacao.CobrarAbastecimentosAsync with a list of
 * dispensing ids.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Posto de combustíveis: abastecer bombas contra uma placa (com autorização) e medição de tanques.</summary>
public partial class PostoViewModel : PaginaViewModel
{
    /// <summary>
    /// Each row's MarcadoMudou event is wired to AtualizarResumoMarcados when the list is rebuilt,
    /// and unwired before old rows are discarded.
    /// </summary>
    public ObservableCollection<LinhaAbastecimento> Pendentes { get; } = [];

    async Task CarregarBicosEClientesAsync(bool recarregarClientes = true)
    {
        // Ids are captured because Recarregar replaces the objects, so selection is restored by id
        // rather than by reference.
        var selId = BicoSelecionado?.Id;
        var cliId = ClienteSelecionado?.Id;
        // Clients are fetched only when requested or when the list is still empty; otherwise null
        // leaves the current client list untouched.
        var (bicos, clientes) = await Task.Run(() => (_s.ListarBicos(), recarregarClientes || Clientes.Count == 0 ? _s.ClientesAtivos() : null));
        Recarregar(Bicos, bicos);
        if (clientes != null)
        {
            // SemCliente is always the first option, and it is the fallback when the previous
            // client is gone.
            Recarregar(Clientes, [SemCliente, .. clientes]);
            ClienteSelecionado = Clientes.FirstOrDefault(c => c.Id == cliId) ?? SemCliente;
        }
        // Keeps the previous nozzle by id. Failing that, a single nozzle is chosen automatically,
        // no prior selection stays null, and otherwise the first nozzle is used. Example: prior id
        // 5 removed, three nozzles left, something was selected, so the first nozzle is chosen.
        BicoSelecionado = Bicos.FirstOrDefault(b => b.Id == selId) ?? (Bicos.Count == 1 ? Bicos[0] : BicoSelecionado is null ? null : Bicos.FirstOrDefault());
        AtualizarPrevia();
    }

    // ---- registrar ----
    [RelayCommand]
    Task Registrar() => ExecutarAsync(async () =>
    {
        if (!ModuloAtivo) throw new RegraNegocioException("O módulo Posto está desligado. Um administrador pode ativá-lo em Módulos.");
        var b = BicoSelecionado ?? throw new RegraNegocioException("Escolha o bico.");
        // An empty or blank Quantia is rejected before parsing, with the message built from the
        // current quantity label.
        if (string.IsNullOrWhiteSpace(Quantia)) throw new RegraNegocioException($"Informe o {RotuloQuantia.ToLowerInvariant()}.");
        var quantia = Numero.Ler(Quantia, RotuloQuantia);
        int? kmVal = null;
        if (!string.IsNullOrWhiteSpace(Km))
        {
            // Dots are stripped so "12.345" reads as 12345; unparseable or negative values are
            // rejected, and a blank Km stays null.
            if (!int.TryParse(Km.Trim().Replace(".", ""), out var kmInt) || kmInt < 0) throw new RegraNegocioException("Quilometragem inválida.");
            kmVal = kmInt;
        }
        // A missing client, or one whose Id is zero or less, is sent as null.
        var req = new NovoAbastecimento(b.Id, Modo, quantia, Placa, kmVal, ClienteSelecionado?.Id is > 0 and var cid ? cid : null, Afericao);
        int? sup = null;
        // An aferição needs the "posto.afericao" permission. A null supervisor means it was
        // refused, and the method returns without registering anything.
        if (req.Afericao)
        {
            var linha = $"Bico {b.Numero} · {b.Tanque?.Produto?.Nome} · {RotuloQuantia.ToLowerInvariant()} {Quantia.Trim()}";
            sup = Autorizacao.SolicitarPermissao(new PermissaoChave("posto.afericao"), "Registrar aferição", linha);
            if (sup is null) { Dialogo.Info("Aferição não autorizada."); return; }
        }
        // The user id is read on the UI thread before the work moves to Task.Run.
        var uid = Sessao.UsuarioId;
        var ab = await Task.Run(() => _s.Registrar(req, uid, "Desktop", sup));
        // The unit falls back to "L" when the nozzle has no tank or product.
        var unidade = b.Tanque?.Produto?.Unidade ?? "L";
        UltimoRegistro = ab.Status == StatusAbastecimento.Afericao
            ? $"Aferição nº {ab.Id} registrada no bico {b.Numero}: {ab.Litros:N3} {unidade} (volta ao tanque, não gera venda)."
            : $"Abastecimento nº {ab.Id} no bico {b.Numero}: {ab.Litros:N3} {unidade} · R$ {ab.Total:N2} — pendente de cobrança.";
        // Only a result with Pendente status can be charged later through CobrarUltimo; anything
        // else clears the shortcut.
        UltimoPendenteId = ab.Status == StatusAbastecimento.Pendente ? ab.Id : null;
        Quantia = "";
        Placa = "";
        Km = "";
        Afericao = false;
        // The client is reset to SemCliente, but the client list is not refetched
        // (recarregarClientes: false).
        ClienteSelecionado = SemCliente;
        await CarregarBicosEClientesAsync(recarregarClientes: false);
        await CarregarPendentesAsync();
        FocarQuantia?.Invoke();
    });

    [RelayCommand]
    Task CobrarUltimo() => ExecutarAsync(async () =>
    {
        // Both fields are cleared before navigating, so the banner cannot offer the same id again.
        if (UltimoPendenteId is not { } id) return;
        UltimoPendenteId = null;
        UltimoRegistro = null;
        await Navegacao.CobrarAbastecimentosAsync([id]);
    });

    async Task CarregarAbastecimentosAsync()
    {
        await CarregarPendentesAsync();
        if (VerHistorico) await CarregarHistoricoAsync();
    }

    async Task CarregarPendentesAsync()
    {
        // Marked ids and the selected id are kept so a reload does not lose the user's selection.
        var marcados = Pendentes.Where(p => p.Marcado).Select(p => p.Dados.Id).ToHashSet();
        var selId = PendenteSelecionado?.Dados.Id;
        var lista = await Task.Run(() => _s.ListarPendentes());
        // Unsubscribing first stops discarded rows from still calling AtualizarResumoMarcados.
        foreach (var p in Pendentes) p.MarcadoMudou -= AtualizarResumoMarcados;
        Pendentes.Clear();
        foreach (var a in lista)
        {
            // A row comes back marked only if its id is still pending; charged or cancelled ids
            // drop out.
            var l = new LinhaAbastecimento(a, marcados.Contains(a.Id));
            l.MarcadoMudou += AtualizarResumoMarcados;
            Pendentes.Add(l);
        }
        PendenteSelecionado = Pendentes.FirstOrDefault(p => p.Dados.Id == selId);
        // Empty text when nothing is pending. Example: two pending rows of 10.5 L and 20 L show "2
        // pendente(s)" and 30.5 L with three decimals.
        ResumoPendentes = lista.Count == 0 ? "" : $"{lista.Count} pendente(s) · {lista.Sum(a => a.Litros):N3} L · R$ {lista.Sum(a => a.Total):N2}";
        AtualizarResumoMarcados();
    }

    // ---- fila: marcar várias e cobrar juntas ----
    void AtualizarResumoMarcados()
    {
        var m = Pendentes.Where(p => p.Marcado).ToList();
        ResumoMarcados = m.Count == 0 ? "Marque os abastecimentos para cobrar juntos (ou selecione uma linha)."
            : $"{m.Count} marcado(s) · R$ {m.Sum(p => p.Dados.Total):N2}";
        // Makes the charge-selected command re-query whether it can run after every mark change.
        CobrarSelecionadosCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    void MarcarTodos()
    {
        // Toggle behavior: if any row is unmarked, all rows get marked; if all are already marked,
        // all are unmarked.
        var marcar = Pendentes.Any(p => !p.Marcado);
        foreach (var p in Pendentes) p.Marcado = marcar;
    }

    [RelayCommand]
    Task CobrarSelecionados() => ExecutarAsync(async () =>
    {
        var ids = Pendentes.Where(p => p.Marcado).Select(p => p.Dados.Id).ToList();
        // Marked rows take precedence; the selected row is used only when none are marked.
        if (ids.Count == 0 && PendenteSelecionado is { } sel) ids.Add(sel.Dados.Id); // sem marcar nada: a linha selecionada
        if (ids.Count == 0) throw new RegraNegocioException("Marque ou selecione os abastecimentos a cobrar.");
        await Navegacao.CobrarAbastecimentosAsync(ids);
    });

    /// <summary>Uma linha do grid de pendentes: "Cobrar este" pula a marcação.</summary>
    [RelayCommand]
    Task CobrarLinha(LinhaAbastecimento? l) => ExecutarAsync(async () =>
    {
        if (l == null) return;
        await Navegacao.CobrarAbastecimentosAsync([l.Dados.Id]);
    });

    /// <summary>Cancelamento de um pendente da fila: pede motivo e autorização.</summary>
    [RelayCommand]
    Task Cancelar(LinhaAbastecimento? l) => ExecutarAsync(async () =>
    {
        if (l == null) return;
        await CancelarAbastecimentoAsync(l.Dados);
    });

    /// <summary>Cancelamento em qualquer linha do histórico — permite desfazer uma aferição depois do registro.</summary>
    [RelayCommand]
    Task CancelarHistorico(AbastecimentoInfo? a) => ExecutarAsync(async () =>
    {
        if (a == null) return;
        // Only Pendente and Afericao entries can be cancelled here. Finalizado points to the sale,
        // and any other status is reported as already cancelled.
        if (a.Status is not (StatusAbastecimento.Pendente or StatusAbastecimento.Afericao))
            throw new RegraNegocioException(a.Status == StatusAbastecimento.Finalizado
                ? $"O abastecimento {a.Id} já foi cobrado (venda {a.VendaId}). Para desfazer, cancele a venda no caixa."
                : "Este abastecimento já está cancelado.");
        await CancelarAbastecimentoAsync(a);
    });

    /// <summary>Fluxo comum: motivo obrigatório, autorização e recarga da tela. O cancelamento do último volta o
    /// encerrante do bico — se depois houve outro, o motor registra o cancelamento mas não mexe no contador.</summary>
    async Task CancelarAbastecimentoAsync(AbastecimentoInfo a)
    {
        var linha = $"Nº {a.Id} · bico {a.BicoNumero} · {a.Combustivel} · {a.Litros:N3} L · R$ {a.Total:N2}";
        var motivo = PromptWindow.Pedir("Cancelar abastecimento", linha + "\n\nUse apenas para registro digitado errado. Se for o último do bico, o encerrante volta.",
            null, "MOTIVO DO CANCELAMENTO")?.Item2;
        // A null reason means the prompt was dismissed, so nothing is asked of the supervisor.
        if (motivo is null) return;
        var sup = Autorizacao.SolicitarPermissao(new PermissaoChave("posto.cancelar_abastecimento"), "Cancelar abastecimento", linha);
        if (sup is null) { Dialogo.Info("Cancelamento não autorizado."); return; }
        var uid = Sessao.UsuarioId;
        // The returned flag says whether the nozzle's counter was rolled back, and it selects the
        // message below.
        var encerranteVoltou = await Task.Run(() => _s.Cancelar(a.Id, motivo, uid, sup, "Desktop"));
        Dialogo.Info(encerranteVoltou
            ? "Abastecimento cancelado. O encerrante do bico voltou ao valor anterior."
            : "Abastecimento cancelado. O encerrante do bico foi mantido porque há abastecimentos posteriores.");
        // Nozzles are reloaded because their counter may have changed, then the pending list and,
        // if shown, the history.
        await CarregarBicosEClientesAsync(recarregarClientes: false);
        await CarregarAbastecimentosAsync();
    }

    /// <summary>Converte um pendente em aferição: deixa de ser cobrável (volta ao tanque, não gera venda).</summary>
    [RelayCommand]
    Task ConverterAfericao(LinhaAbastecimento? l) => ExecutarAsync(async () =>
    {
        if (l == null) return;
        var uid = Sessao.UsuarioId;
        // O serviço exige o supervisor que autorizou (ou que o próprio usuário seja supervisor).
        var sup = Autorizacao.SolicitarPermissao(new PermissaoChave("posto.afericao"), "Converter abastecimento em aferição", $"Nº {l.Dados.Id} · bico {l.Dados.BicoNumero} · {l.Dados.Litros:N3} L");
        if (sup is null) { Dialogo.Info("Operação não autorizada."); return; }
        // After conversion the entry leaves the pending queue on reload, so both nozzles and lists
        // are refreshed.
        await Task.Run(() => _s.ConverterEmAfericao(l.Dados.Id, uid, sup, "Desktop"));
        Dialogo.Info("Convertido em aferição — o abastecimento deixou de ser cobrável.");
        await CarregarBicosEClientesAsync(recarregarClientes: false);
        await CarregarAbastecimentosAsync();
    });

    // ---- histórico ----
    public IReadOnlyList<OpcaoStatusAbastecimento> StatusOpcoes { get; } = OpcaoStatusAbastecimento.Todos;
    public ObservableCollection<AbastecimentoInfo> Historico { get; } = [];

    [RelayCommand]
    Task BuscarHistorico() => ExecutarAsync(CarregarHistoricoAsync);

    async Task CarregarHistoricoAsync()
    {
        // Rejects an inverted date range before any query runs.
        if (HistoricoAte < HistoricoDe) throw new RegraNegocioException("A data final é anterior à inicial.");
        // Values are copied into locals so the pool thread does not read view-model properties.
        var (de, ate, st) = (HistoricoDe, HistoricoAte, StatusFiltro?.Status);
        var lista = await Task.Run(() => _s.Listar(de, ate, st, null, 3000));
        Recarregar(Historico, lista);
        // Sold/pending totals include only Finalizado and Pendente. Aferição litres are summed
        // separately, and cancelled entries count only in the record count.
        var vendidos = lista.Where(a => a.Status is StatusAbastecimento.Finalizado or StatusAbastecimento.Pendente).ToList();
        ResumoHistorico = $"{lista.Count} registro(s) · vendidos/pendentes: {vendidos.Sum(a => a.Litros):N3} L · R$ {vendidos.Sum(a => a.Total):N2} · aferições: {lista.Where(a => a.Status == StatusAbastecimento.Afericao).Sum(a => a.Litros):N3} L";
    }

    [RelayCommand]
    void ExportarHistorico() => Dialogo.Tentar(() =>
    {
        // Exports what is already in Historico, so a search must have run first.
        if (Historico.Count == 0) throw new RegraNegocioException("Busque os abastecimentos antes de exportar.");
        var rel = new Relatorio { Titulo = "Abastecimentos", Periodo = $"{HistoricoDe:dd/MM/yyyy} a {HistoricoAte:dd/MM/yyyy}" };
        // Column order must match the value order in each row added below, one value per column.
        rel.Colunas.AddRange([new Coluna("Nº", Formato.Inteiro), new Coluna("Data/hora", Formato.DataHora), new Coluna("Bico", Formato.Inteiro), new Coluna("Combustível", Peso: 2),
            new Coluna("Litros", Formato.Quantidade), new Coluna("Preço", Formato.Quantidade), new Coluna("Total", Formato.Moeda),
            new Coluna("Enc. inicial", Formato.Quantidade), new Coluna("Enc. final", Formato.Quantidade), new Coluna("Situação"), new Coluna("Frentista"),
            new Coluna("Placa"), new Coluna("Cliente"), new Coluna("Venda", Formato.Inteiro)]);
        foreach (var a in Historico)
            rel.Linhas.Add([a.Id, a.CriadoEm, a.BicoNumero, a.Combustivel, a.Litros, a.PrecoLitro, a.Total, a.EncerranteInicial, a.EncerranteFinal, a.StatusTexto, a.Frentista, a.Placa, a.Cliente, a.VendaId]);
        // The file name carries the searched date range, e.g.
        // abastecimentos-2024-01-01-a-2024-01-31.csv.
        var f = Arquivo($"abastecimentos-{HistoricoDe:yyyy-MM-dd}-a-{HistoricoAte:yyyy-MM-dd}.csv");
        ExportadorCsv.Salvar(rel, f);
        Abrir(f);
    });

    // ---- medição de tanques (chefe de posto) ----
    public ObservableCollection<Tanque> TanquesMedicao { get; } = [];
    public ObservableCollection<MedicaoTanque> Medicoes { get; } = [];
    public IReadOnlyList<OpcaoMomentoMedicao> Momentos { get; } = OpcaoMomentoMedicao.Todos;

    async Task CarregarTanquesAsync()
    {
        var selId = TanqueMedicao?.Id;
        var (tanques, niveis) = await Task.Run(() => (_s.ListarTanques(), _s.Niveis()));
        Recarregar(TanquesMedicao, tanques);
        Recarregar(Niveis, niveis);
        // Restores the previous tank by id; otherwise falls back to the first tank, or null if
        // there are none.
        TanqueMedicao = TanquesMedicao.FirstOrDefault(t => t.Id == selId) ?? TanquesMedicao.FirstOrDefault();
        var baixos = niveis.Count(n => n.Baixo);
        // The count comes from each level's Baixo flag; the 20% is fixed wording in the message.
        // No tanks gives an empty summary.
        ResumoNiveis = niveis.Count == 0 ? "" : baixos == 0 ? "Todos os tanques acima de 20%." : $"{baixos} tanque(s) abaixo de 20% — programe a compra.";
        await CarregarMedicoesAsync();
    }

    async Task CarregarMedicoesAsync()
    {
        // Both bounds are the same day, so only measurements of the DataMedicao date are listed.
        var dia = DateOnly.FromDateTime(DataMedicao);
        var lista = await Task.Run(() => _s.ListarMedicoes(dia, dia));
        Recarregar(Medicoes, lista);
        // The suggestion runs after Medicoes is refilled, since it reads that list.
        SugerirMomento();
    }

    /// <summary>Sugere o momento em falta do tanque escolhido — economiza um clique por medição do dia.</summary>
    void SugerirMomento()
    {
        if (TanqueMedicao is not { } t) return;
        var temAbertura = Medicoes.Any(m => m.TanqueId == t.Id && m.Momento == MomentoMedicao.Abertura);
        MomentoSelecionado = Momentos[temAbertura ? 1 : 0];
    }
}
