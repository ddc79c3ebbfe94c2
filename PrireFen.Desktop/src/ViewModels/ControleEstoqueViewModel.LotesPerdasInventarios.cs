/*
 * Backs three tabs of the stock-control screen: lot expiry, loss recording and inventory counting.
 * Each load copies its filter properties first, runs the queries on the shared `_s` service inside
 * `Task.Run`, and then refills the observable collections and summary texts after the await. The
 * flags `_validadeCarregada`, `_perdasCarregadas` and `_inventarioCarregado` mark a tab as loaded.
 * `_trocandoSelecao` is raised around every programmatic change to `Inventarios` or
 * `InventarioSelecionado`. Commands that change data run inside `ExecutarAsync` and then call the
 * matching Core loader directly, so the reload happens inside the same wrapper.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Controle de estoque: inventário, perdas/quebras e validade dos lotes.
/// </summary>
public partial class ControleEstoqueViewModel : PaginaViewModel
{
    // ---------- Validade ----------
    private async Task CarregarValidadeCoreAsync()
    {
        // Filter and search are copied here so the background lambda works on fixed values, even
        // if the bound properties change while the query runs.
        var filtro = FiltroValidade;
        var busca = BuscaLote;
        var (lotes, painel, resumo30) = await Task.Run(() =>
        {
            // Maps the filter to service arguments. "vencidos" sets the fourth argument. "7", "30"
            // and "90" are parsed into the third, so "30" passes 30. "zerados" sets the fifth. Any
            // other value lists with none of these. Every branch caps the result at 2000.
            var lista = filtro switch
            {
                "vencidos" => _s.ListarLotes(null, busca, null, true, false, 2000),
                "7" or "30" or "90" => _s.ListarLotes(null, busca, int.Parse(filtro), false, false, 2000),
                "zerados" => _s.ListarLotes(null, busca, null, false, true, 2000),
                _ => _s.ListarLotes(null, busca, null, false, false, 2000),
            };
            return (lista, _s.ResumoPainel(), _s.ResumoValidade(30));
        });
        // The selected Id is kept before clearing so the same lot is selected again if it is still
        // in the new list; otherwise the selection becomes null.
        var selId = LoteSelecionado?.Id;
        Lotes.Clear();
        foreach (var i in lotes) Lotes.Add(i);
        LoteSelecionado = Lotes.FirstOrDefault(l => l.Id == selId);
        Painel = painel;
        Resumo30 = resumo30;
        // The footer sums quantity and cost over the loaded rows only. A count of 2000 equals the
        // cap passed above, so the list may be cut short, and the note says so.
        RodapeLotes = $"{DescricaoFiltroValidade} · {lotes.Count:N0} lote(s) · {Numero.Qtd(lotes.Sum(l => l.Quantidade))} unidades · {lotes.Sum(l => l.ValorCusto):C2} ao custo"
            + (lotes.Count >= 2000 ? " · mostrando os 2.000 primeiros" : "");
        // With no search, the empty-list text depends on the filter; with a search, it blames the
        // search.
        TextoVazioLotes = string.IsNullOrWhiteSpace(BuscaLote)
            ? FiltroValidade == "vencidos" ? "Nenhum lote vencido com saldo." : "Nenhum lote neste filtro. Lance lotes em “Entrada de lote (F6)”."
            : "Nenhum lote encontrado para a busca.";
        _validadeCarregada = true;
    }

    [RelayCommand]
    private async Task EntradaLote()
    {
        // Users who cannot manage get an error dialog and the lot window never opens.
        if (!Sessao.PodeGerenciar)
        {
            Dialogo.Erro(new RegraNegocioException("Função não disponível para o perfil Caixa."));
            return;
        }
        // Opens the lot window with the selected lot's product, or null. The list reloads only
        // when the window returns true.
        if (ControleEstoqueLoteWindow.Abrir(LoteSelecionado?.ProdutoId)) await CarregarValidadeAsync();
    }

    /// <summary>
    /// CanExecute for the lot commands. Each command still rechecks for null because the selection
    /// can change before it runs.
    /// </summary>
    private bool TemLote() => LoteSelecionado is not null;

    [RelayCommand(CanExecute = nameof(TemLote))]
    private async Task BaixarVencimento()
    {
        var l = LoteSelecionado;
        if (l is null) return;
        // Lots with zero or negative balance are rejected before the quantity dialog is shown.
        if (l.Quantidade <= 0)
        {
            Dialogo.Info($"O lote {l.Numero} não tem saldo.");
            return;
        }
        // The dialog is prefilled with the lot's balance and returns null on cancel, otherwise a
        // quantity and an observation.
        var res = ControleEstoqueQuantidadeWindow.Pedir("Baixa por vencimento",
            $"{l.Produto} · lote {l.Numero} · {l.Situacao}.\nA quantidade sai do estoque como perda (motivo Vencimento), ao custo de {l.CustoUnitario:C2}.",
            $"QUANTIDADE (SALDO DO LOTE: {Numero.Qtd(l.Quantidade)} {l.Unidade})", l.Quantidade, "OBSERVAÇÃO", false, false, "Dar baixa");
        if (res is null) return;
        var (qtd, obs) = res.Value;
        await ExecutarAsync(async () =>
        {
            // The write-off is a loss with reason Vencimento, tied to this lot's Id and the
            // session user.
            await Task.Run(() => _s.RegistrarPerda(l.ProdutoId, MotivoMovimento.Vencimento, qtd, l.Id, obs, Sessao.UsuarioId));
            await CarregarValidadeCoreAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(TemLote))]
    private async Task AjustarLote()
    {
        var l = LoteSelecionado;
        if (l is null) return;
        // The dialog is prefilled with the current balance. The new balance and the reason it
        // returns go to the service's `AjustarLote`, keyed by the lot Id.
        var res = ControleEstoqueQuantidadeWindow.Pedir("Corrigir saldo do lote",
            $"{l.Produto} · lote {l.Numero}.\nCorrige só a rastreabilidade do lote — o estoque do produto não muda. Para perda use “Dar baixa” ou a aba Perdas.",
            "NOVO SALDO DO LOTE", l.Quantidade, "MOTIVO DA CORREÇÃO *", true, true, "Corrigir");
        if (res is null) return;
        var (qtd, motivo) = res.Value;
        await ExecutarAsync(async () =>
        {
            await Task.Run(() => _s.AjustarLote(l.Id, qtd, motivo, Sessao.UsuarioId));
            await CarregarValidadeCoreAsync();
        });
    }

    [RelayCommand]
    private async Task ExportarLotes(string formato)
    {
        // Export works on what is shown, so an empty list stops here.
        if (Lotes.Count == 0)
        {
            Dialogo.Info("Não há lotes na lista para exportar.");
            return;
        }
        // A copy of the rows is taken so the report keeps the shown list even if `Lotes` is
        // cleared by a reload during export.
        var lista = Lotes.ToList();
        // The report description adds the trimmed search text only when there is one.
        var desc = DescricaoFiltroValidade + (string.IsNullOrWhiteSpace(BuscaLote) ? "" : " · busca: " + BuscaLote.Trim());
        // The file name carries the current time in yyyy-MM-dd-HHmm form, so exports made in
        // different minutes get different names.
        await ExportarAsync(() => _s.RelatorioLotes(lista, desc), $"lotes-validade-{DateTime.Now:yyyy-MM-dd-HHmm}", formato);
    }

    // ---------- Perdas ----------
    public IReadOnlyList<OpcaoMotivo> MotivosFormulario { get; } = ControleEstoqueServico.MotivosPerda
        .Select(m => new OpcaoMotivo(m, ControleEstoqueServico.NomeMotivo(m))).ToList();

    /// <summary>O primeiro, sem motivo, é "todos" no filtro; o formulário não o tem, toda perda leva motivo.</summary>
    public IReadOnlyList<OpcaoMotivo> MotivosFiltro { get; } = new[] { new OpcaoMotivo(null, "Todos os motivos") }
        .Concat(ControleEstoqueServico.MotivosPerda.Select(m => new OpcaoMotivo(m, ControleEstoqueServico.NomeMotivo(m))))
        .ToList();

    /// <summary>Motivo de perda nas listas de escolha (null = todos, no filtro).</summary>
    public sealed record OpcaoMotivo(MotivoMovimento? Motivo, string Nome)
    {
        /// <summary>
        /// Lists that show the record use this text, so they display `Nome`.
        /// </summary>
        public override string ToString() => Nome;
    }

    /// <summary>Lote na escolha da perda (null = automático, vence primeiro, sai primeiro).</summary>
    public sealed record OpcaoLote(int? LoteId, string Nome)
    {
        public override string ToString() => Nome;
    }
    /// <summary>
    /// Filled by `DefinirProdutoPerdaAsync`; empty for products without lot control.
    /// </summary>
    public ObservableCollection<OpcaoLote> LotesPerda { get; } = [];
    public bool TemProdutoPerda => ProdutoPerda is not null;
    public bool ProdutoPerdaComLote => ProdutoPerda?.ControlaLote == true;

    public string InfoProdutoPerda
    {
        get
        {
            var p = ProdutoPerda;
            if (p is null) return "";
            return $"Código {p.Codigo} · saldo {Numero.Qtd(p.EstoqueAtual)} {p.Unidade} · custo {p.PrecoCusto:C2}";
        }
    }

    /// <summary>
    /// Builds the live preview. For example, with balance 10, cost 2.50 and quantity 4 it shows
    /// 10.00 at cost and 6 left. With quantity 12 it shows a warning instead.
    /// </summary>
    private void AtualizarPreviaPerda()
    {
        var p = ProdutoPerda;
        // A missing product or an unreadable or non-positive quantity clears the preview rather
        // than showing an error.
        if (p is null || string.IsNullOrWhiteSpace(QtdPerda) || !Numero.TentarLer(QtdPerda, out var qtd) || qtd <= 0)
        {
            PreviaPerda = "";
            return;
        }
        var saldo = p.EstoqueAtual - qtd;
        PreviaPerda = saldo < 0
            ? $"Quantidade maior que o saldo ({Numero.Qtd(p.EstoqueAtual)} {p.Unidade})."
            : $"Valor ao custo: {Math.Round(qtd * p.PrecoCusto, 2):C2} · saldo após: {Numero.Qtd(saldo)} {p.Unidade}";
    }

    [RelayCommand]
    private async Task BuscarProdutoPerda()
    {
        // A blank or whitespace search does nothing; the trimmed text is looked up as a product
        // code.
        var termo = BuscaProdutoPerda?.Trim();
        if (string.IsNullOrEmpty(termo)) return;
        await ExecutarAsync(async () =>
        {
            // A new `ProdutoServico` is created for each lookup.
            var produto = await Task.Run(() => new ProdutoServico().ObterPorCodigo(termo));
            if (produto is null)
            {
                Dialogo.Info($"Nenhum produto encontrado para “{termo}”.");
                return;
            }
            await DefinirProdutoPerdaAsync(produto.Id);
        });
    }

    private async Task DefinirProdutoPerdaAsync(int produtoId)
    {
        // The product and its lots are fetched in one background call. The lots are not filtered
        // by search or expiry, and they are capped at 2000.
        var (produto, lotes) = await Task.Run(() => (new ProdutoServico().Obter(produtoId), _s.ListarLotes(produtoId, null, null, false, false, 2000)));
        ProdutoPerda = produto;
        if (produto is null) return;
        BuscaProdutoPerda = produto.Codigo + " — " + produto.Nome;
        LotesPerda.Clear();
        // Only lot-controlled products get choices, led by the null "automatic" option. Otherwise
        // the list stays empty, so `LotePerda` ends up null.
        if (produto.ControlaLote)
        {
            LotesPerda.Add(new OpcaoLote(null, "Automático (vence primeiro, sai primeiro)"));
            foreach (var l in lotes)
                LotesPerda.Add(new OpcaoLote(l.Id, $"{l.Numero} · {(l.Validade is { } v ? v.ToString("dd/MM/yyyy") : "sem validade")} · saldo {Numero.Qtd(l.Quantidade)}"));
        }
        LotePerda = LotesPerda.FirstOrDefault();
        // A reason chosen earlier is kept; only an empty choice gets the first reason.
        MotivoPerda ??= MotivosFormulario[0];
    }

    [RelayCommand]
    private async Task RegistrarPerda()
    {
        var p = ProdutoPerda;
        if (p is null)
        {
            Dialogo.Info("Escolha o produto (digite o código e tecle Enter).");
            PedirFoco?.Invoke("buscaPerda");
            return;
        }
        // The pattern match both rejects a missing or null reason and extracts the non-null value
        // into `motivo`.
        if (MotivoPerda?.Motivo is not MotivoMovimento motivo)
        {
            Dialogo.Info("Escolha o motivo da perda.");
            return;
        }
        if (string.IsNullOrWhiteSpace(QtdPerda) || !Numero.TentarLer(QtdPerda, out var qtd) || qtd <= 0)
        {
            Dialogo.Info("Informe uma quantidade maior que zero.");
            PedirFoco?.Invoke("qtdPerda");
            return;
        }
        // Lot and observation are copied before the confirmation, so the background call uses the
        // values seen when the user confirmed.
        var lote = LotePerda?.LoteId;
        var obs = ObsPerda;
        // The confirmation shows the rounded cost value, for example 3 units at 2.50 gives 7.50.
        if (!Dialogo.Confirmar($"Registrar {MotivoPerda!.Nome.ToLowerInvariant()} de {Numero.Qtd(qtd)} {p.Unidade} de \"{p.Nome}\"?\n\n"
                + $"Valor ao custo: {Math.Round(qtd * p.PrecoCusto, 2):C2}. A quantidade sai do estoque.")) return;
        await ExecutarAsync(async () =>
        {
            await Task.Run(() => _s.RegistrarPerda(p.Id, motivo, qtd, lote, obs, Sessao.UsuarioId));
            // The form is reset only after the service call returns, and the loss list is reloaded
            // afterwards.
            LimparPerda();
            await CarregarPerdasCoreAsync();
        });
    }

    [RelayCommand]
    private void LimparPerda()
    {
        ProdutoPerda = null;
        BuscaProdutoPerda = QtdPerda = ObsPerda = "";
        LotesPerda.Clear();
        LotePerda = null;
        PedirFoco?.Invoke("buscaPerda");
    }

    public ObservableCollection<PerdaInfo> Perdas { get; } = [];
    public ObservableCollection<PerdaAgrupada> PerdasPorMotivo { get; } = [];

    [RelayCommand]
    private void PeriodoPerdas(string qual)
    {
        // Ranges include both ends. "7" runs from today minus 6 to today, which is seven days.
        // "mesPassado" runs from the first to the last day of the previous month. Any other value
        // runs from the start of this month to today.
        var hoje = DateTime.Today;
        var inicioMes = new DateTime(hoje.Year, hoje.Month, 1);
        var (de, ate) = qual switch
        {
            "hoje" => (hoje, hoje),
            "7" => (hoje.AddDays(-6), hoje),
            "30" => (hoje.AddDays(-29), hoje),
            "mesPassado" => (inicioMes.AddMonths(-1), inicioMes.AddDays(-1)),
            "ano" => (new DateTime(hoje.Year, 1, 1), hoje),
            _ => (inicioMes, hoje),
        };
        // The loaded flag is cleared while both dates are set and then restored to its earlier
        // value. One explicit load then follows, started without awaiting it.
        var carregadas = _perdasCarregadas;
        _perdasCarregadas = false;
        PerdaDe = de;
        PerdaAte = ate;
        _perdasCarregadas = carregadas;
        _ = CarregarPerdasAsync();
    }

    private Task CarregarPerdasAsync() => ExecutarAsync(CarregarPerdasCoreAsync);

    private async Task CarregarPerdasCoreAsync()
    {
        // Makes sure both reason choosers have a value before the first load.
        FiltroMotivo ??= MotivosFiltro[0];
        MotivoPerda ??= MotivosFormulario[0];
        var de = PerdaDe;
        var ate = PerdaAte;
        var motivo = FiltroMotivo?.Motivo;
        var busca = BuscaPerdas;
        // An inverted range leaves the current lists as they are and only shows the message in
        // place of the total.
        if (ate < de)
        {
            TotalPerdas = "A data final é anterior à inicial.";
            return;
        }
        // Up to 5000 losses are loaded. The grouping by reason below is built from this same list.
        var lista = await Task.Run(() => _s.ListarPerdas(de, ate, motivo, null, busca, 5000));
        Perdas.Clear();
        foreach (var p in lista) Perdas.Add(p);
        PerdasPorMotivo.Clear();
        foreach (var g in ControleEstoqueServico.AgruparPorMotivo(lista)) PerdasPorMotivo.Add(g);
        TotalPerdas = $"{lista.Sum(p => p.Valor):C2}";
        _perdasCarregadas = true;
    }

    [RelayCommand]
    private async Task ExportarPerdas(string formato)
    {
        var de = PerdaDe;
        var ate = PerdaAte;
        var motivo = FiltroMotivo?.Motivo;
        var busca = BuscaPerdas;
        var agrupar = AgruparPorProduto;
        if (ate < de)
        {
            Dialogo.Info("A data final é anterior à inicial.");
            return;
        }
        // A single day gives one date in the file name; otherwise the name holds both dates joined
        // by "-a-".
        var periodo = de == ate ? $"{de:yyyy-MM-dd}" : $"{de:yyyy-MM-dd}-a-{ate:yyyy-MM-dd}";
        // Export runs its own service query with the current filters and the group-by-product
        // choice, which also picks the file prefix.
        await ExportarAsync(() => _s.RelatorioPerdas(de, ate, motivo, busca, agrupar), (agrupar ? "perdas-por-produto-" : "perdas-") + periodo, formato);
    }

    // ---------- Inventário ----------
    public ObservableCollection<InventarioResumo> Inventarios { get; } = [];
    public ObservableCollection<ItemInventarioInfo> ItensInventario { get; } = [];
    public bool TemInventario => InventarioAtual is not null;
    public bool InventarioAberto => InventarioAtual?.Aberto == true;
    public bool TemItemContagem => ItemContagem is not null;

    [RelayCommand]
    private async Task NovoInventario()
    {
        // `ExigirGestao` signals refusal by throwing; the exception is shown and the command
        // stops.
        try { Sessao.ExigirGestao(); } catch (Exception ex) { Dialogo.Erro(ex); return; }
        List<Categoria> cats = [];
        // Categories are loaded before the dialog so it can offer them for the scope.
        await ExecutarAsync(async () => cats = await Task.Run(() => new CategoriaServico().Listar(true)));
        var dados = ControleEstoqueNovoInventarioWindow.Pedir(cats);
        if (dados is null) return;
        await ExecutarAsync(async () =>
        {
            var (obs, catId, marca) = dados.Value;
            await Task.Run(() => _s.NovoInventario(obs, catId, marca, Sessao.UsuarioId));
            await CarregarInventariosAsync();
        });
    }

    /// <summary>
    /// Any selection change resets the counting form. Items load for a selected inventory; with
    /// none, the item list is cleared.
    /// </summary>
    private void AoSelecionarInventario(InventarioResumo? value)
    {
        InventarioAtual = value;
        ItemContagem = null; CodigoContagem = QtdContagem = ""; ZerarNaoContados = false;
        StatusContagemErro = false;
        StatusContagem = "Leia o código de barras ou digite o código/nome e tecle Enter.";
        if (value is not null) _ = CarregarItensAsync();
        else ItensInventario.Clear();
    }

    private Task CarregarInventariosAsync() => ExecutarAsync(CarregarInventariosCoreAsync);

    private async Task CarregarInventariosCoreAsync()
    {
        var encerrados = MostrarEncerrados;
        var lista = await Task.Run(() => _s.ListarInventarios(encerrados, 200));
        var selId = InventarioAtual?.Id;
        // The flag is up while the list is rebuilt and again while the selection is assigned.
        _trocandoSelecao = true;
        Inventarios.Clear();
        foreach (var i in lista) Inventarios.Add(i);
        _trocandoSelecao = false;
        _inventarioCarregado = true;
        // Sem escolha (ou escolha que não existe mais): abre o primeiro aberto.
        var sel = Inventarios.FirstOrDefault(i => i.Id == selId) ?? Inventarios.FirstOrDefault(i => i.Aberto);
        _trocandoSelecao = true;
        InventarioSelecionado = sel;
        _trocandoSelecao = false;
        // If the same inventory is still selected, the form is kept and only its items reload.
        // Otherwise `AoSelecionarInventario` resets the form for the new choice or for none.
        if (sel is not null && sel.Id == selId) { InventarioAtual = sel; await CarregarItensCoreAsync(); }
        else AoSelecionarInventario(sel);
    }

    private Task AtualizarInventarioAsync() => CarregarInventariosAsync();

    [RelayCommand]
    private Task FiltrarItens(string filtro)
    {
        FiltroItens = Enum.TryParse<FiltroItensInventario>(filtro, out var f) ? f : FiltroItensInventario.Todos;
        return CarregarItensAsync();
    }

    private Task CarregarItensAsync() => ExecutarAsync(CarregarItensCoreAsync);

    private async Task CarregarItensCoreAsync()
    {
        var inv = InventarioAtual;
        if (inv is null) return;
        var filtro = FiltroItens;
        var busca = BuscaItens;
        // Items and the inventory's summary are fetched together so the counts match the list.
        var (itens, resumo) = await Task.Run(() => (_s.ListarItens(inv.Id, filtro, busca, 100000), _s.ObterInventario(inv.Id)));
        if (InventarioAtual?.Id != inv.Id) return; // chegou atrasado: já mudou de inventário
        ItensInventario.Clear();
        foreach (var i in itens) ItensInventario.Add(i);
        AtualizarResumo(resumo);
        AtualizarRodapeItens();
    }

    private void AtualizarResumo(InventarioResumo resumo)
    {
        InventarioAtual = resumo;
        // The updated summary replaces the stale entry in the list and is selected again under the
        // flag; inventories not in the list only update `InventarioAtual`.
        var i = Inventarios.ToList().FindIndex(x => x.Id == resumo.Id);
        if (i >= 0) { _trocandoSelecao = true; Inventarios[i] = resumo; InventarioSelecionado = resumo; _trocandoSelecao = false; }
    }

    private void AtualizarRodapeItens()
    {
        var onde = FiltroItens switch
        {
            FiltroItensInventario.Pendentes => "não contados",
            FiltroItensInventario.Contados => "contados",
            FiltroItensInventario.Divergentes => "com divergência",
            _ => "no inventário",
        };
        // The footer counts the rows shown, names the filter, and quotes the trimmed search text
        // when there is one.
        RodapeItens = $"{ItensInventario.Count:N0} item(ns) {onde}" + (string.IsNullOrWhiteSpace(BuscaItens) ? "" : $" para “{BuscaItens.Trim()}”") + " · F5 atualiza com as contagens feitas no celular";
    }

    [RelayCommand]
    private async Task LocalizarContagem()
    {
        var inv = InventarioAtual;
        // Counting is ignored when no inventory is selected or the selected one is closed.
        if (inv is null || !inv.Aberto) return;
        var termo = CodigoContagem?.Trim();
        if (string.IsNullOrEmpty(termo)) return;
        await ExecutarAsync(async () =>
        {
            // Asks the service for at most one match and takes the first one, or null.
            var item = await Task.Run(() => _s.LocalizarParaContagem(inv.Id, termo, 1).FirstOrDefault());
            InventarioAtual = _s.ObterInventario(inv.Id); // pode ter sido fechado pelo celular
            ItemContagem = item;
            // An item already counted has its previous count prefilled, so pressing Enter again
            // keeps it.
            QtdContagem = item?.Contado is { } contado ? Numero.Qtd(contado) : "";
            StatusContagemErro = false;
            StatusContagem = item is null
                ? $"Nenhum produto da contagem para “{termo}”. Código inexistente, ou fora do escopo da contagem."
                : $"{item.Produto} · estoque {Numero.Qtd(item.EstoqueAtual)} {item.Unidade}" + (item.Contado is { } jaContado ? $" · contado {Numero.Qtd(jaContado)}" : "") + ". Digite a contagem e Enter confirma.";
            PedirFoco?.Invoke("qtdContagem");
            // The list entry is refreshed only if the inventory is still the selected one.
            if (InventarioSelecionado?.Id == inv.Id) AtualizarResumo(InventarioAtual);
        });
    }
}
