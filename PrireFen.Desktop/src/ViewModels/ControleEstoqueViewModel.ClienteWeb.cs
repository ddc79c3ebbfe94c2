/*
 * Drives two stock screens: recording a product loss and running inventory counts. Losses go from
 * a product search, through a picker when several products match, to RegistrarPerdaAsync, which
 * checks its inputs and then calls the service _s. Inventory items and categories are read from
 * ContagemApi first; on ApiException, TaskCanceledException or HttpRequestException the code falls
 * back to _s. The _carregando id stops late results from overwriting the screen. Blocking calls
 * run in Task.Run, and bound properties are only set after the await returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class ControleEstoqueViewModel : PaginaViewModel
{
    // ---------------- Perdas ----------------
    public List<OpcaoMotivo> MotivosPerda { get; } = new List<MotivoMovimento>
        { MotivoMovimento.Perda, MotivoMovimento.Vencimento, MotivoMovimento.Quebra, MotivoMovimento.Devolucao, MotivoMovimento.Ajuste }
        .Select(m => new OpcaoMotivo(m, ControleEstoqueServico.NomeMotivo(m))).ToList();

    public string BuscaPerda { get; set => SetProp(ref field, value); } = "";
    public string ProdutoPerda { get; set => SetProp(ref field, value); } = "";
    public decimal EstoqueAtualPerda { get; set => SetProp(ref field, value); }
    public string ValidadePerda { get; set => SetProp(ref field, value); } = "";

    public void PreencherProduto(PrireFen.Dominio.Produto p)
    {
        BuscaPerda = p.Codigo;
        DefinirProdutoPerdaAsync(p.Id);
    }
    public OpcaoMotivo? MotivoPerda { get; set => SetProp(ref field, value); }
    public string QtdPerda { get; set => SetProp(ref field, value); } = "";
    public string ObsPerda { get; set => SetProp(ref field, value); } = "";
    public List<Validade> ValidadesPerda { get; set => SetProp(ref field, value); } = new();
    public Validade? ValidadeSelecionadaPerda { get; set => SetProp(ref field, value); }
    public List<MovimentoEstoque> PerdasRecentes { get; } = new();

    /// <summary>
    /// Focus targets used in this file include "qtdPerda", "buscaPerda", "codigoContagem",
    /// "buscaConclusao" and "qtdConclusao"; when no handler is attached the request is ignored.
    /// </summary>
    public Action<string>? PedirFoco { get; set; }   // devolve o foco a um campo pelo nome (ex.: "codigoContagem")

    public async Task BuscarProdutoPerdaAsync()
    {
        // The term is copied into a local before Task.Run so the background search reads a fixed
        // snapshot, even if the user keeps typing.
        var termo = BuscaPerda;
        // Asks for at most 50 matches.
        var r = await Task.Run(() => LocalizadorProduto.Localizar(termo, UsoLeitura.Consulta, 50));
        var lista = r.Lista;
        if (lista.Count == 0)
        {
            Dialogo.Info("Nenhum produto encontrado.");
            return;
        }

        // Exactly one match is used directly. With two or more, the user picks in
        // SelecionarProdutoWindow, and a null result means the picker was cancelled, so nothing
        // changes.
        var p = lista.Count == 1 ? lista[0] : SelecionarProdutoWindow.Escolher(lista.ToList());
        if (p is null)
        {
            return;
        }

        // Focus moves to the quantity only after the product is loaded, so the user types straight
        // into it.
        await DefinirProdutoPerdaAsync(p.Id);
        PedirFoco?.Invoke("qtdPerda");
    }

    /// <summary>
    /// Checks run in a fixed order: product, then motive, then quantity, then batch validity. The
    /// first failure throws RegraNegocioException, and nothing has been written at that point.
    /// </summary>
    public async Task RegistrarPerdaAsync()
    {
        var p = _produtoSel;
        if (p is null)
        {
            throw new RegraNegocioException("Selecione um produto.");
        }

        if (MotivoPerda?.Valor is not { } motivo)
        {
            throw new RegraNegocioException("Selecione o motivo.");
        }

        // The quantity text is parsed only after product and motive have been checked.
        var qtd = Formatadores.Decimal(QtdPerda);

        // Se for perda, a validade do lote é obrigatória
        if (motivo == MotivoMovimento.Perda && ValidadeSelecionadaPerda is null)
        {
            throw new RegraNegocioException("Informe a data de validade da mercadoria na Perda.");
        }

        // Without a selected validity, lote is null and the loss is recorded without a batch id.
        var lote = ValidadeSelecionadaPerda?.LoteId;
        var obs = ObsPerda;
        // The values are captured in locals and passed with the session user and the "Desktop"
        // origin.
        await Task.Run(() => _s.RegistrarPerda(p.Id, motivo, qtd, lote, obs, Sessao.UsuarioId, "Desktop"));
        // Quantity and notes are cleared only after the service call returns, so a failed save
        // keeps what the user typed.
        QtdPerda = "";
        ObsPerda = "";
        await DefinirProdutoPerdaAsync(p.Id);   // recarrega estoque/validades
        // The recent-loss list is reloaded only after the product has been refreshed.
        await CarregarPerdasCoreAsync();
        _validadeCarregada = false;
        PedirFoco?.Invoke("buscaPerda");
    }

    // =====================  INVENTÁRIO  =====================

    public List<OpcaoCategoria> Categorias { get; } = new();

    // ---- Tela "Novo inventário" ----
    public string NomeNovo { get; set => SetProp(ref field, value); } = "";
    public DateTime DataNova { get; set => SetProp(ref field, value); } = DateTime.Today;
    public Categoria? CategoriaNova { get; set => SetProp(ref field, value); }
    public string ObsNova { get; set => SetProp(ref field, value); } = "";

    // ---- Tela "Contagem" ----
    public List<InventarioResumo> Inventarios { get; } = new();
    /// <summary>
    /// Runs only when SetProp reports a change. It reloads the inventory list at once, and the
    /// category reload is started without waiting for it.
    /// </summary>
    public bool MostrarEncerrados { get; set { if (SetProp(ref field, value)) { CarregarInventariosFiltroCore(); _ = CarregarCategoriasContagemAsync(); } } }
    public bool SomenteSemContagem { get; set { if (SetProp(ref field, value)) CarregarItensCore(); } }
    /// <summary>
    /// Changing the selection goes through OnInventarioSelecionado; setting the same inventory
    /// again does not.
    /// </summary>
    public InventarioResumo? InventarioSelecionado { get; set { if (SetProp(ref field, value)) OnInventarioSelecionado(); } }
    /// <summary>
    /// PodeEditar is computed and has no setter, so the Aberto setter raises its change notice
    /// directly.
    /// </summary>
    public bool Aberto { get; private set { SetProp(ref field, value); OnPropertyChanged(nameof(PodeEditar)); } } = true;
    public bool PodeEditar => Aberto && InventarioSelecionado is not null;

    /// <summary>
    /// Changing the category reloads both the items and the category list.
    /// CarregarCategoriasContagemAsync writes back to this property, which only causes another
    /// reload when the value actually changes.
    /// </summary>
    public string CategoriaContagem { get; set { if (SetProp(ref field, value)) { CarregarItensCore(); _ = CarregarCategoriasContagemAsync(); } } } = "";
    public List<string> CategoriasContagem { get; } = new();

    public ItemInventarioInfo? ItemContagem { get; set => SetProp(ref field, value); }
    public bool LeituraRapida { get; set => SetProp(ref field, value); }
    public string CodigoContagem { get; set => SetProp(ref field, value); } = "";
    public string QtdContagem { get; set => SetProp(ref field, value); } = "";
    public string ObsContagem { get; set => SetProp(ref field, value); } = "";

    // totais do inventário selecionado (cabeçalho da contagem)
    public int TotalItens { get; set => SetProp(ref field, value); }
    public int ItensContados { get; set => SetProp(ref field, value); }

    // ---- Tela "Encerrar" (zerar) ----
    public bool ZerarResto { get; set => SetProp(ref field, value); }

    public async Task CriarInventarioAsync()
    {
        var nome = NomeNovo;
        int? catId = CategoriaNova?.Id;
        // Blank or whitespace-only notes become null; other notes are trimmed.
        var obs = string.IsNullOrWhiteSpace(ObsNova) ? null : ObsNova.Trim();
        ResetarFundo();
        var inv = await Task.Run(() => _s.CriarInventario(nome, catId, Sessao.UsuarioId, obs, "Desktop"));
        // recarrega a lista e pula para o novo inventário
        var lista = await Task.Run(() => _s.ListarInventarios(MostrarEncerrados, 200));
        // _trocandoSelecao is true only while the collection is being rebuilt and is cleared
        // before the new inventory is selected.
        _trocandoSelecao = true;
        Inventarios.Clear(); foreach (var i in lista) Inventarios.Add(i);
        _trocandoSelecao = false;
        // The new inventory is found by id. If it is not in the reloaded list, for example because
        // it falls beyond the 200 entries, the selection becomes null.
        InventarioSelecionado = Inventarios.FirstOrDefault(i => i.Id == inv.Id);
        PedirFoco?.Invoke("codigoContagem");
    }

    // ---- busca de produtos: usa o core/API (com cache em memória) quando houver; aborta se o
    //      inventário mudou durante a busca; com fallback no banco do PDV se nada achar.
    private async Task CarregarItensCoreAsync()
    {
        // _carregando holds the id of the inventory whose load is current. After each await, the
        // result is discarded if that id has changed, so a slow reply for an earlier inventory
        // cannot replace the newer one.
        long invId = _carregando;
        var ok = false;
        try
        {
            var i = await Task.Run(() => ContagemApi.ObterCompleto(invId));
            if (_carregando != invId)
            {
                return;
            }

            foreach (var it in i.Itens) { it.FotoSource = _fotoCache.Resolver(it.FotoMedia); }
            // Totals come from the full item list before filtering. A header can therefore show
            // 120 items, 45 counted, while the grid shows only one category.
            TotalItens = i.Itens.Count;
            ItensContados = i.Itens.Count(it => it.Contado);
            ItensContagem.Clear();
            // When FiltrarItensContagem returns null, the grid is left empty.
            var filtrados = FiltrarItensContagem(i.Itens);
            if (filtrados is not null)
            {
                foreach (var it in filtrados) ItensContagem.Add(it);
            }

            ok = true;
        }
        catch (Core.ApiException)
        {
        }
        catch (TaskCanceledException)
        {
        }
        catch (HttpRequestException)
        {
        }

        // The local database is used only when the API failed and the same inventory is still
        // selected.
        if (ok || _carregando != invId)
        {
            return;
        }

        // -------- fallback: direto no banco do PDV (caminho anterior, sem cache) --------
        try
        {
            var det = await Task.Run(() => _s.DetalharInventario(invId));
            if (_carregando != invId)
            {
                return;
            }

            foreach (var it in det.Itens) { it.FotoSource = _fotoCache.Resolver(it.FotoMedia); }
            TotalItens = det.Itens.Count;
            ItensContados = det.Itens.Count(it => it.Contado);
            ItensContagem.Clear();
            var filtrados = FiltrarItensContagem(det.Itens);
            if (filtrados is not null)
            {
                foreach (var it in filtrados) ItensContagem.Add(it);
            }
        }
        catch (Exception ex)
        {
            Status("Erro ao atualizar a lista: " + ex.Message, true);
        }
    }

    public async Task CarregarCategoriasContagemAsync()
    {
        // The current choice is saved so it can be restored after the list is rebuilt.
        var catAtual = CategoriaContagem;
        List<string> nomes;
        try
        {
            // With no inventory selected, id 0 is sent.
            var core = await Task.Run(() => ContagemApi.ObterCompleto(InventarioSelecionado?.Id ?? 0));
            // ModoOperador picks which categories are offered. When it is true, categories of
            // counted items are listed; when it is false, categories of uncounted items. The API
            // path drops blank names and sorts the rest.
            var marcarContadas = ModoOperador;
            nomes = core.Itens
                .Where(i => i.Contado == marcarContadas)
                .Select(i => i.Categoria).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList()!;
        }
        catch (Core.ApiException)
        {
            // The local path keeps blank categories under "Sem categoria" and does not sort them.
            // All three catch blocks repeat the same query.
            var cats = await Task.Run(() => _s.ContarPorCategoria(InventarioSelecionado?.Id ?? 0));
            var marcarContadas = ModoOperador;
            nomes = cats.Where(c => c.Contadas == marcarContadas)
                .Select(c => string.IsNullOrWhiteSpace(c.Categoria) ? "Sem categoria" : c.Categoria).Distinct().ToList();
        }
        catch (TaskCanceledException)
        {
            var cats = await Task.Run(() => _s.ContarPorCategoria(InventarioSelecionado?.Id ?? 0));
            var marcarContadas = ModoOperador;
            nomes = cats.Where(c => c.Contadas == marcarContadas)
                .Select(c => string.IsNullOrWhiteSpace(c.Categoria) ? "Sem categoria" : c.Categoria).Distinct().ToList();
        }
        catch (HttpRequestException)
        {
            var cats = await Task.Run(() => _s.ContarPorCategoria(InventarioSelecionado?.Id ?? 0));
            var marcarContadas = ModoOperador;
            nomes = cats.Where(c => c.Contadas == marcarContadas)
                .Select(c => string.IsNullOrWhiteSpace(c.Categoria) ? "Sem categoria" : c.Categoria).Distinct().ToList();
        }

        CategoriasContagem.Clear();
        // TodasCategorias is always the first entry.
        CategoriasContagem.Add(TodasCategorias);
        foreach (var n in nomes) CategoriasContagem.Add(n);
        // If the saved category is gone, for example "Bebidas" after all its items were counted
        // outside operator mode, the selection falls back to TodasCategorias. The setter then
        // reloads the items.
        CategoriaContagem = CategoriasContagem.Contains(catAtual) ? catAtual : TodasCategorias;
    }

    public void DefinirModoContagem(bool modoRapido)
    {
        // Both reloads are started without being awaited and may finish in either order.
        LeituraRapida = modoRapido;
        _ = CarregarItensCoreAsync();
        _ = CarregarCategoriasContagemAsync();
    }

    public async Task ConclusaoBuscarAsync()
    {
        // The previous choice and preview are cleared before searching, so a failed search leaves
        // nothing selected.
        ConclusaoEscolhida = null;
        ConclusaoPreview = "";
        // Only the search term from FiltroConclusao is used here.
        var (termo, _, _) = FiltroConclusao();
        try
        {
            // "(todas)" is sent as null, meaning no filter on category or section. Results are
            // limited to products without a count.
            var d = await Task.Run(() => ContagemApi.DesempateAdicionar(InventarioSelecionado?.Id ?? 0, new CorePackages.Web.ContagemDesempateAdicionarRequest
            {
                Termo = termo,
                ProdutoId = ConclusaoProdutoIdSelecionado,
                Categoria = CategoriaConclusao == "(todas)" ? null : CategoriaConclusao,
                Secao = SecaoConclusao == "(todas)" ? null : SecaoConclusao,
                Apenas = "sem-contagem",
            }));
            ConclusaoResultados = new System.Collections.ObjectModel.ObservableCollection<CorePackages.Web.CoreProdutoListaItem>(d.Resultados);
        }
        catch (Core.ApiException) { ConclusaoResultados = new(); }
        catch (TaskCanceledException) { ConclusaoResultados = new(); }
        catch (HttpRequestException) { ConclusaoResultados = new(); }
        RefreshPreview();
        // The change notice is raised explicitly after RefreshPreview.
        OnPropertyChanged(nameof(ConclusaoResultados));
    }

    public void AbrirConclusao()
    {
        // Resets every conclusion field: category type, no filters, stock text "0,000", and empty
        // quantity, motive and notes.
        BuscaConclusao = "";
        ConclusaoResultados = new();
        ConclusaoEscolhida = null;
        ConclusaoPreview = "";
        CategoriaConclusao = "(todas)";
        SecaoConclusao = "(todas)";
        ConclusaoTipo = CorePackages.Web.ConclusaoTipos.Categoria;
        ConclusaoMotivo = "";
        ConclusaoEstoqueAtual = "0,000";
        ConclusaoQtdContada = "";
        ConclusaoObs = "";
        PedirFoco?.Invoke("buscaConclusao");
    }

    public async Task DefinirProdutoConclusaoAsync(int produtoId)
    {
        try
        {
            // Queries only the given product among products without a count.
            var d = await Task.Run(() => ContagemApi.DesempateAdicionar(InventarioSelecionado?.Id ?? 0, new CorePackages.Web.ContagemDesempateAdicionarRequest { ProdutoId = produtoId, Apenas = "sem-contagem" }));
            ConclusaoResultados = new System.Collections.ObjectModel.ObservableCollection<CorePackages.Web.CoreProdutoListaItem>(d.Resultados);
            // The first result becomes the choice, and the preview is shown as "code · name".
            var p = ConclusaoResultados.FirstOrDefault();
            ConclusaoEscolhida = p;
            ConclusaoPreview = p is null ? "" : $"{p.Codigo} · {p.Nome}";
        }
        catch (Core.ApiException) { ConclusaoResultados = new(); ConclusaoEscolhida = null; ConclusaoPreview = ""; }
        catch (TaskCanceledException) { ConclusaoResultados = new(); ConclusaoEscolhida = null; ConclusaoPreview = ""; }
        catch (HttpRequestException) { ConclusaoResultados = new(); ConclusaoEscolhida = null; ConclusaoPreview = ""; }
        OnPropertyChanged(nameof(ConclusaoResultados));
        // Focus moves to the quantity even when the lookup failed.
        PedirFoco?.Invoke("qtdConclusao");
    }

    public async Task FinalizarInventarioAsync()
    {
        // Requires an inventory to be selected.
        var inv = InventarioSelecionado!;
        // Status is read again from the service, so an inventory already finalized elsewhere is
        // rejected even when the local summary is out of date.
        var atual = await Task.Run(() => _s.ObterInventario(inv.Id));
        if (atual.StatusEnum == StatusInventario.Finalizado)
        {
            throw new RegraNegocioException("Este inventário já foi finalizado.");
        }

        var zerar = ZerarResto;
        // ZerarResto is read once and passed to the service as the zerar flag.
        var r = await Task.Run(() => _s.FinalizarInventario(atual.Id, zerar, Sessao.UsuarioId, "Desktop"));
        // Reports the number of adjusted products and the value difference, formatted with two
        // decimals.
        Status($"{InventarioSelecionado!.Nome} finalizado: {Formatadores.Numero(r.ProdutosAjustados)} produto(s) ajustado(s); {Formatadores.Decimal(r.ValorDiferenca):N2} de diferença no valor.", false);
        // Unlike CriarInventarioAsync, this reload passes no limit.
        var lista = await Task.Run(() => _s.ListarInventarios(MostrarEncerrados));
        _trocandoSelecao = true;
        Inventarios.Clear(); foreach (var i in lista) Inventarios.Add(i);
        _trocandoSelecao = false;
        // Keeps the finalized inventory selected if it is still listed; otherwise selects the
        // first one, or none.
        InventarioSelecionado = Inventarios.FirstOrDefault(i => i.Id == atual.Id) ?? Inventarios.FirstOrDefault();
    }

    // ---------------- Itens / contagem ----------------

    public async Task ProcessarBipeContagemAsync()
    {
        // Without a selected inventory, a scan does nothing.
        var inv = InventarioSelecionado;
        if (inv is null)
        {
            return;
        }

        var termo = CodigoContagem;
        List<ItemInventarioInfo> lote;
        try
        {
            // Looks up to 30 matches inside the inventory; business-rule errors are shown as a
            // status message.
            lote = await Task.Run(() => _s.LocalizarParaContagem(inv.Id, termo, 30));
        }
        catch (RegraNegocioException ex)
        {
            Status(ex.Message, true);
            return;
        }

        if (lote.Count == 0)
        {
            Status($"Nenhum produto encontrado para “{termo}”.", true);
            // Focus returns to the code field so the next scan can follow at once.
            PedirFoco?.Invoke("codigoContagem");
            return;
        }

        ItemInventarioInfo? escolhido = lote[0];
        if (lote.Count > 1)
        {
            // Items are turned into Produto objects to reuse the product picker, then mapped back
            // by ProdutoId.
            var prods = lote.Select(i => new Produto { Id = i.ProdutoId, Codigo = i.Codigo, Nome = i.Produto, Unidade = i.Unidade, EstoqueAtual = i.EstoqueAtual }).ToList();
            var sel = SelecionarProdutoWindow.Escolher(prods);
            escolhido = sel is null ? null : lote.First(i => i.ProdutoId == sel.Id);
        }
        if (escolhido is null)
        {
            return;
        }

        // In quick-read mode each scan saves a count straight away with qtd 1m and adicionar true,
        // then clears the code. Otherwise the item is opened for manual entry.
        if (LeituraRapida)
        {
            await GravarContagemAsync(inv.Id, escolhido, 1m, true);
            CodigoContagem = "";
            PedirFoco?.Invoke("codigoContagem");
        }
        else
        {
            SelecionarParaContagem(escolhido);
        }
    }

    public void SelecionarParaContagem(ItemInventarioInfo? item)
    {
        ItemContagem = item;
        if (item is not null)
        {
            // Pre-fills the quantity already counted, or the system stock when the item has no
            // count yet.
            QtdContagem = Formatadores.Quantidade(item.Contado ? item.QtdContada : item.EstoqueAtual);
            ObsContagem = item.Observacao ?? "";
            QtdContagemFoco = true;
        }
        else
        {
            // A null item clears the entry fields.
            QtdContagem = "";
            ObsContagem = "";
        }
    }

    public async Task GravarContagemAsync(long inventarioId, ItemInventarioInfo item, decimal qtd, bool adicionar, string? obs = null)
    {
        try
        {
            // When adicionar is true, 1m is passed as the fourth argument; otherwise null is
            // passed. Notes default to ObsContagem.
            await Task.Run(() => _s.RegistrarContagem(inventarioId, item.ProdutoId, qtd, adicionar ? 1m : null, obs ?? ObsContagem, Sessao.UsuarioId));
        }
        catch (RegraNegocioException ex)
        {
            Status(ex.Message, true);
            return;
        }
        // In quick-read mode the caller clears the code itself, and the selection is kept.
        if (!LeituraRapida)
        {
            SelecionarParaContagem(null);
            CodigoContagem = "";
        }
        // Items are reloaded before categories, so the category list reflects the new count.
        await CarregarItensCoreAsync();
        await CarregarCategoriasContagemAsync();
        PedirFoco?.Invoke("codigoContagem");
    }

    public void RemoverContagem(ItemInventarioInfo? item)
    {
        // Only items that already have a count can be undone.
        if (item is null || item.Contado == false)
        {
            return;
        }

        var inv = InventarioSelecionado;
        if (inv?.Id is null)
        {
            return;
        }

        // Runs in the background; the item is cleared from the screen only after the service call
        // returns.
        async Task DesfazerAsync()
        {
            await Task.Run(() => _s.LimparContagem(inv.Id, item.ProdutoId, Sessao.UsuarioId));
            ItemContagem = null;
            // Clears both the scan code and the quantity in one assignment.
            CodigoContagem = QtdContagem = "";
            await CarregarItensCoreAsync();
            Status($"Contagem de {item.Produto} desfeita.", false);
        }

        // The caller does not wait for this task to finish.
        _ = DesfazerAsync();
    }
}
