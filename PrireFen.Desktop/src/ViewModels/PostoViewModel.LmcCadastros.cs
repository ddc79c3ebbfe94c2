/*
 * This code drives tank measurements, the daily pages of the fuel movement book (LMC), and the
 * registration of fuels, tanks and nozzles for the posto screen. Most commands run inside
 * ExecutarAsync and follow the same order: check the session permission, validate and copy the
 * bound fields on the UI thread, call the service _s inside Task.Run, then reload the affected
 * lists. The LMC page shown in Pagina depends on LmcProduto and LmcData, and the _carregandoLmc
 * flag is raised around the code's own changes to those two properties. After a fuel or tank is
 * saved, the registration lists are reloaded first and the nozzle and client lists second.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class PostoViewModel : PaginaViewModel
{
    /// <summary>
    /// Fields are validated in a fixed order (tank, moment, then volume), so only the first missing
    /// one is reported. The duplicate check looks only at the Medicoes collection already in
    /// memory, matching tank and moment, and never asks about moments of type Avulsa.
    /// </summary>
    [RelayCommand]
    private Task RegistrarMedicao() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        var t = TanqueMedicao ?? throw new RegraNegocioException("Escolha o tanque.");
        var m = MomentoSelecionado ?? throw new RegraNegocioException("Escolha o momento da medição.");
        if (string.IsNullOrWhiteSpace(VolumeMedicao)) throw new RegraNegocioException("Informe o volume medido (litros).");
        var vol = Numero.Ler(VolumeMedicao, "Volume");
        var d = DateOnly.FromDateTime(DataMedicao);

        // Se já existe a mesma medição (tanque + data + momento), é a que vale: pergunta antes de substituir.
        if (m.Momento != MomentoMedicao.Avulsa
            && Medicoes.Any(x => x.TanqueId == t.Id && x.Momento == m.Momento)
            && !Dialogo.Confirmar($"Já existe a medição de {m.Nome.ToLowerInvariant()} do tanque {t.Numero} neste dia. Substituir?"))
            return;

        // Bound values are copied into locals before Task.Run, so the background call uses what
        // was read here even if the fields change while it runs.
        var obs = ObsMedicao;
        int uid = Sessao.UsuarioId;
        await Task.Run(() => _s.RegistrarMedicao(t.Id, d, m.Momento, vol, obs, uid, "Desktop"));

        // The inputs are cleared only after the service call returns. An exception skips this line
        // and keeps the typed values for correction.
        VolumeMedicao = ""; ObsMedicao = "";
        await CarregarTanquesAsync();
    });

    /// <summary>
    /// The permission check comes before the null check, so a user without management rights gets
    /// the permission error even when no measurement is passed.
    /// </summary>
    [RelayCommand]
    private Task ExcluirMedicao(MedicaoTanque? m) => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        if (m is null) return;
        // The volume is shown with three decimals. If the measurement has no Tanque loaded, the
        // tank number is left blank in the question.
        if (!Dialogo.Confirmar($"Excluir a medição de {PostoServico.MomentoTexto(m.Momento).ToLowerInvariant()} do tanque {m.Tanque?.Numero} ({m.Volume:N3} L)?")) return;
        var uid = Sessao.UsuarioId; await Task.Run(() => _s.ExcluirMedicao(m.Id, uid));
        await CarregarTanquesAsync();
    });

    /* ---------- Livro de movimentação de combustíveis ---------- */

    public ObservableCollection<Produto> LmcProdutos { get; } = [];

    /// <summary>
    /// Closing requires both a page that allows it and management rights. Reopening requires a
    /// closed page and an administrator. All three properties are false when Pagina is null,
    /// because a property pattern never matches null.
    /// </summary>
    public bool PodeFecharLmc => Pagina is { PodeFechar: true } && Sessao.PodeGerenciar;
    public bool PodeReabrirLmc => Pagina is { Fechado: true } && Sessao.EhAdministrador;
    public bool LmcAberta => Pagina is { Fechado: false };

    /// <summary>
    /// The selected product id is remembered so the same fuel can be reselected from the rebuilt
    /// list. If that product is gone, the first product is used, and with an empty list LmcProduto
    /// becomes null. The flag is cleared in finally, before the page loads, so the page load always
    /// runs with it off.
    /// </summary>
    private async Task CarregarLmcAsync()
    {
        _carregandoLmc = true;
        try
        {
            var selId = LmcProduto?.Id;
            // Products and tolerance are fetched in one background call. The tolerance is shown
            // with at most three decimals, so 0.5000 is displayed as 0.5.
            var (lista, tol) = await Task.Run(() => (_s.ProdutosComTanque(), _s.Tolerancia()));
            Recarregar(LmcProdutos, lista);
            LmcProduto = LmcProdutos.FirstOrDefault(p => p.Id == selId) ?? LmcProdutos.FirstOrDefault();
            Tolerancia = tol.ToString("0.###");
        }
        finally { _carregandoLmc = false; }
        await CarregarPaginaAsync();
    }

    private async Task CarregarPaginaAsync()
    {
        // With no product selected, the page is cleared and no query is made.
        if (LmcProduto is not { } p) { Pagina = null; return; }
        // A future date is moved back to today before the query. The flag surrounds this
        // assignment, which the loader makes itself.
        if (LmcData.Date > DateTime.Today) { _carregandoLmc = true; LmcData = DateTime.Today; _carregandoLmc = false; }
        var d = DateOnly.FromDateTime(LmcData);
        Pagina = await Task.Run(() => _s.Lmc(p.Id, d));
    }

    /// <summary>
    /// Going back a day has no lower limit. Going forward stops once LmcData reaches today.
    /// </summary>
    [RelayCommand]
    private void LmcDiaAnterior() => LmcData = LmcData.AddDays(-1);
    [RelayCommand]
    private void LmcDiaSeguinte() { if (LmcData.Date < DateTime.Today) LmcData = LmcData.AddDays(1); }

    /// <summary>
    /// Closing is refused while any tank lacks its opening stock. The confirmation lists the book
    /// stock, the closing stock and the losses or gains, and adds the percentage only when
    /// Percentual has a value.
    /// </summary>
    [RelayCommand]
    private Task FecharLmc() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        var pag = Pagina ?? throw new RegraNegocioException("Escolha o combustível e o dia.");
        if (!pag.AberturaCompleta)
            throw new RegraNegocioException(
                "Falta o estoque de abertura de algum tanque. Registre a medição de abertura de todos os tanques (ou o fechamento do dia anterior) antes de fechar a página.");
        var msg = $"Fechar a página do LMC de {pag.Produto} em {pag.Data:dd/MM/yyyy}?\n\n"
                  + $"Escritural {pag.EstoqueEscritural:N3} · fechamento {pag.EstoqueFechamento:N3} · perdas/sobras {pag.PerdasSobras:N3}"
                  + (pag.Percentual is { } pc ? $" ({pc:N2}%)" : "")
                  + "\n\nDepois de fechada, medições e abastecimentos deste dia ficam travados (só um administrador reabre).";
        // When the page is out of tolerance, a warning goes in front of the message. A note is
        // added when the volume sold is zero or less.
        if (pag.ForaTolerancia)
            msg = "ATENÇÃO: perdas/sobras acima da tolerância." + (pag.VolumeVendido <= 0 ? " Não houve vendas neste dia." : "") + "\n\n" + msg;
        if (!Dialogo.Confirmar(msg)) return;

        var obs = LmcObservacao;
        int uid = Sessao.UsuarioId;
        // The page returned by FecharLmc replaces Pagina directly, without another load.
        Pagina = await Task.Run(() => _s.FecharLmc(pag.ProdutoId, pag.Data, obs, uid));
    });

    [RelayCommand]
    private Task ReabrirLmc() => ExecutarAsync(async () =>
    {
        Sessao.ExigirAdministrador();
        var pag = Pagina ?? throw new RegraNegocioException("Escolha o combustível e o dia.");
        // The prompt returns null on cancel, and the ?. turns that into a null reason, which ends
        // the command without calling the service.
        var motivo = PromptWindow.Pedir("Reabrir página do LMC", $"{pag.Produto} · {pag.Data:dd/MM/yyyy}. A reabertura fica registrada na auditoria.", null, "MOTIVO")?.Item2;
        if (motivo is null) return;
        int uid = Sessao.UsuarioId;
        await Task.Run(() => _s.ReabrirLmc(pag.ProdutoId, pag.Data, motivo, uid));
        await CarregarPaginaAsync();
    });

    /// <summary>
    /// The page is reloaded after saving so it is shown again with the new tolerance. The message
    /// rounds the value to two decimals.
    /// </summary>
    [RelayCommand]
    private Task SalvarTolerancia() => ExecutarAsync(async () =>
    {
        Sessao.ExigirAdministrador();
        var v = Numero.Ler(Tolerancia, "Tolerância");
        int uid = Sessao.UsuarioId;
        await Task.Run(() => _s.SalvarTolerancia(v, uid));
        await CarregarPaginaAsync();
        Dialogo.Info($"Tolerância de perdas/sobras definida em {v:N2}% das vendas.");
    });

    /// <summary>
    /// There is no permission check here. The file name combines Slug of the product name with the
    /// page date.
    /// </summary>
    [RelayCommand]
    private Task ImprimirPagina() => ExecutarAsync(async () =>
    {
        var pag = Pagina ?? throw new RegraNegocioException("Escolha o combustível e o dia.");
        string arq = Arquivo($"lmc-{Slug(pag.Produto)}-{pag.Data:yyyy-MM-dd}.pdf");
        await GerarPdfAsync([pag], arq);
    });

    [RelayCommand]
    private Task ExportarPdfPeriodo() => ExecutarAsync(async () =>
    {
        // Intervalo may move ExportarAte back to today, which also changes the bound field.
        var (de, ate) = Intervalo();
        var paginas = await Task.Run(() => _s.LmcPeriodo(de, ate));
        if (paginas.Count == 0) throw new RegraNegocioException("Nenhum combustível com tanque cadastrado.");
        await GerarPdfAsync(paginas, Arquivo($"lmc-{de:yyyy-MM-dd}-a-{ate:yyyy-MM-dd}.pdf"));
    });

    [RelayCommand]
    private Task ExportarCsvPeriodo() => ExecutarAsync(async () =>
    {
        var (de, ate) = Intervalo();
        var arq = Arquivo($"lmc-{de:yyyy-MM-dd}-a-{ate:yyyy-MM-dd}.csv");
        // Both the period query and the CSV report are built inside the background task. Unlike
        // the PDF export, an empty period is not rejected here.
        await Task.Run(() => Dados.Relatorios.ExportadorCsv.Salvar(PostoServico.RelatorioLmc(_s.LmcPeriodo(de, ate), $"{de:dd/MM/yyyy} a {ate:dd/MM/yyyy}"), arq));
        Abrir(arq);
    });

    private (DateOnly De, DateOnly Ate) Intervalo()
    {
        // The order of the two dates is checked before the end date is limited to today.
        if (ExportarAte < ExportarDe) throw new RegraNegocioException("A data final é anterior à inicial.");
        if (ExportarAte.Date > DateTime.Today) ExportarAte = DateTime.Today;
        return (DateOnly.FromDateTime(ExportarDe), DateOnly.FromDateTime(ExportarAte));
    }

    /// <summary>
    /// The user name is read before the background task starts. A new ConfiguracaoServico supplies
    /// the company name and CNPJ printed on the pages, and the file is opened once it is written.
    /// </summary>
    private static async Task GerarPdfAsync(List<LmcPagina> paginas, string arq)
    {
        string por = Sessao.Atual.Nome;
        await Task.Run(() =>
        {
            var cfg = new ConfiguracaoServico();
            PostoLmcPdf.Salvar(paginas, arq, cfg.Obter("empresa.nome"), cfg.Obter("empresa.cnpj"), por);
        });
        Abrir(arq);
    }

    /* ---------- Cadastros: combustíveis, tanques e bicos ---------- */

    public ObservableCollection<Produto> Combustiveis { get; } = [];
    public ObservableCollection<Tanque> TanquesCad { get; } = [];
    public ObservableCollection<Bico> BicosCad { get; } = [];
    public ObservableCollection<HistoricoPreco> HistoricoPrecos { get; } = [];

    public IReadOnlyList<CombustivelModelo> Modelos { get; } = PostoServico.Modelos;

    /// <summary>
    /// All three lists are fetched in one background call. The lists are reloaded before NovoTanque
    /// and NovoBico run, so the next suggested numbers come from fresh data. When a record is being
    /// edited, its combo value is pointed again at the matching object in the new list, or set to
    /// null if that object is gone.
    /// </summary>
    private async Task CarregarCadastrosAsync()
    {
        var (comb, tanques, bicos) = await Task.Run(() => (_s.ListarCombustiveis(false), _s.ListarTanques(true), _s.ListarBicos(true)));
        var cId = CombustivelSelecionado?.Id;
        Recarregar(Combustiveis, comb);
        Recarregar(TanquesCad, tanques);
        Recarregar(BicosCad, bicos);
        CombustivelSelecionado = Combustiveis.FirstOrDefault(c => c.Id == cId) ?? Combustiveis.FirstOrDefault();
        if (TanqueEdicaoId == 0) NovoTanque();
        else TanqueProduto = Combustiveis.FirstOrDefault(c => c.Id == TanqueProduto?.Id);
        if (BicoEdicaoId == 0) NovoBico();
        else BicoTanque = TanquesCad.FirstOrDefault(t => t.Id == BicoTanque?.Id);
    }

    /// <summary>
    /// A confirmation is asked only when the price changed. Both service calls still run either
    /// way, in order, and if AlterarPreco throws, the ANP code is not updated.
    /// </summary>
    [RelayCommand]
    private Task SalvarCombustivel() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        var p = CombustivelSelecionado ?? throw new RegraNegocioException("Selecione o combustível.");
        decimal preco = Numero.Ler(PrecoEdicao, "Preço por litro");
        var anp = AnpEdicao; int uid = Sessao.UsuarioId;
        if (preco != p.PrecoVenda && !Dialogo.Confirmar(
                $"Alterar o preço de {p.Nome} de R$ {p.PrecoVenda:N3} para R$ {preco:N3} por {p.Unidade}?\n\nAbastecimentos já registrados mantêm o preço antigo."))
            return;
        await Task.Run(() =>
        {
            _s.AlterarPreco(p.Id, preco, uid, "Desktop");
            _s.AtualizarCodigoAnp(p.Id, anp, uid);
        });
        await CarregarCadastrosAsync();
        await CarregarBicosEClientesAsync(false);
        Dialogo.Info("Combustível atualizado.");
    });

    [RelayCommand]
    private Task CriarCombustivel() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        var m = ModeloSelecionado ?? throw new RegraNegocioException("Escolha o combustível.");
        if (string.IsNullOrWhiteSpace(PrecoModelo)) throw new RegraNegocioException("Informe o preço por litro.");
        decimal preco = Numero.Ler(PrecoModelo, "Preço por litro");
        // An empty stock field means zero stock. A filled one must parse.
        decimal estoque = string.IsNullOrWhiteSpace(EstoqueModelo) ? 0m : Numero.Ler(EstoqueModelo, "Estoque atual nos tanques");
        var anp = AnpModelo; int uid = Sessao.UsuarioId;
        var p = await Task.Run(() => _s.CriarCombustivel(m.Chave, preco, uid, anp, "Desktop", estoque));
        PrecoModelo = ""; EstoqueModelo = "";
        await CarregarCadastrosAsync();
        // The new product is selected by the id the service returned, after the reload has created
        // its new instance.
        CombustivelSelecionado = Combustiveis.FirstOrDefault(c => c.Id == p.Id);
        Dialogo.Info($"Produto \"{p.Nome}\" criado (código {p.Codigo}). Agora cadastre o tanque dele."
            + (estoque > 0
                ? $"\n\nEstoque inicial de {estoque:N3} {p.Unidade} lançado (não conta como volume recebido no LMC)."
                : "\n\nO estoque do sistema ficou zerado: antes da primeira venda, informe o saldo atual em Produtos → Ajuste (F8), com o saldo contado (não use Entrada: ela contaria como volume recebido no LMC). Sem isso o caixa recusa a cobrança por falta de estoque."));
    });

    /* ----- Tanques ----- */

    public string TituloTanque => TanqueEdicaoId != 0 ? "Tanque " + TanqueNumero : "Novo tanque";

    /// <summary>
    /// The suggested number is the highest existing one plus one. For example, tanks 1, 2 and 5
    /// give "6", and an empty list gives "1" through DefaultIfEmpty(0). TituloTanque is notified by
    /// hand because it is computed from other fields.
    /// </summary>
    [RelayCommand]
    private void NovoTanque()
    {
        TanqueSelecionado = null; TanqueEdicaoId = 0;
        TanqueNumero = (TanquesCad.Select(t => t.Numero).DefaultIfEmpty(0).Max() + 1)
            .ToString();
        TanqueProduto = null; TanqueCapacidade = "";
        TanqueAtivo = true;
        OnPropertyChanged(nameof(TituloTanque));
    }

    /// <summary>
    /// The number must parse as a positive integer. An Id of 0 in dados stands for a new tank, the
    /// same test TituloTanque uses. The saved tank is selected again by its returned id.
    /// </summary>
    [RelayCommand]
    private Task SalvarTanque() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        if (!int.TryParse(TanqueNumero.Trim(), out int numero) || numero <= 0)
            throw new RegraNegocioException("Número do tanque inválido.");
        var p = TanqueProduto ?? throw new RegraNegocioException("Escolha o combustível do tanque.");
        if (string.IsNullOrWhiteSpace(TanqueCapacidade)) throw new RegraNegocioException("Informe a capacidade do tanque.");
        decimal capacidade = Numero.Ler(TanqueCapacidade, "Capacidade");
        var dados = new Tanque { Id = TanqueEdicaoId, Numero = numero, ProdutoId = p.Id, Capacidade = capacidade, Ativo = TanqueAtivo };
        int uid = Sessao.UsuarioId;
        var t = await Task.Run(() => _s.SalvarTanque(dados, uid));
        await CarregarCadastrosAsync();
        TanqueSelecionado = TanquesCad.FirstOrDefault(x => x.Id == t.Id);
        await CarregarBicosEClientesAsync(false);
    });

    [RelayCommand]
    private Task ExcluirTanque() => ExecutarAsync(async () =>
    {
        Sessao.ExigirGestao();
        if (TanqueEdicaoId == 0) throw new RegraNegocioException("Selecione o tanque.");
        if (!Dialogo.Confirmar("Excluir o tanque " + TanqueNumero + "?")) return;
        var id = TanqueEdicaoId; int uid = Sessao.UsuarioId;
        await Task.Run(() => _s.ExcluirTanque(id, uid));
        // Resetting the edit id before the reload makes CarregarCadastrosAsync call NovoTanque and
        // clear the form.
        TanqueEdicaoId = 0;
        await CarregarCadastrosAsync();
    });

    /* ----- Bicos ----- */

    public string TituloBico => BicoEdicaoId != 0 ? "Bico " + BicoNumero : "Novo bico";

    /// <summary>Bico novo = o encerrante é o TOTALIZADOR da bomba no momento da instalação;
    /// bico de troca = o encerrante da troca (que gera a leitura de saída do antigo). Esse
    /// valor é o marco das contas entre as trocas, por isso a distinção importa.</summary>
    public bool BicoNovo => BicoEdicaoId == 0;
    /// <summary>
    /// The label switches with BicoNovo, so it depends on BicoEdicaoId.
    /// </summary>
    public string RotuloEncerrante => BicoNovo ? "ENCERRANTE INICIAL (TOTALIZADOR) *" : "ENCERRANTE ATUAL";

    /// <summary>Corrigir o encerrante de um bico já cadastrado mexe na contagem
    /// eletrônica e aparece no Livro: fica reservado a administradores.</summary>
    public bool PodeAjustarEncerrante => !BicoNovo && Sessao.EhAdministrador;

    /// <summary>
    /// A tank is preselected only when exactly one active tank exists. Otherwise BicoTanque is left
    /// null for the user to choose.
    /// </summary>
    [RelayCommand]
    private void NovoBico()
    {
        BicoCadSelecionado = null; BicoEdicaoId = 0;
        BicoNumero = (BicosCad.Select(b => b.Numero).DefaultIfEmpty(0).Max() + 1).ToString();
        BicoBomba = "";
        BicoTanque = TanquesCad.Count(t => t.Ativo) == 1 ? TanquesCad.First(t => t.Ativo) : null;
        BicoEncerrante = "";
        BicoAtivo = true;
        OnPropertyChanged(nameof(TituloBico));
    }
}
