/*
 * Builds the store owner's read-only dashboard. A load runs the swappable Ler delegate off the UI
 * thread for the selected time window. Mostrar then turns the returned summary into formatted
 * strings, flags and bar rows for the view to bind. Changing Janela refreshes the radio-button
 * properties and starts a new load, and CarregarAsync queues loads so they run one after another.
 * Each collection is cleared and refilled on every Mostrar. The commands navigate to other
 * screens, sometimes setting a filter on the view model they get back, or export a shopping-list
 * PDF and open it.
 */
namespace PrireFen.Desktop.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

/// <summary>
/// O painel visto pelo dono da loja: o que já vendeu, o dinheiro em caixa, o que acaba
/// e o que está na rua. Tela de leitura — venda própria mora em <see cref="PainelViewModel"/>.
/// <para>
/// A janela de tempo troca a leitura toda, porque "mais vendido" e "maior fiado" não fazem
/// sentido entre períodos diferentes; o caixa aberto e o que está para acabar não dependem
/// dela.
/// </para>
/// </summary>
public partial class PainelLojaViewModel : ObservableObject
{
    /// <summary>A leitura do banco. Troca na hora para apontar um banco falso no teste.</summary>
    internal Func<JanelaLoja, ResumoLoja> Ler { get; init; } = j => PainelLoja.Ler(j, Sessao.UsuarioId);

    /// <summary>
    /// Setting this runs OnJanelaChanged, which reloads the whole summary for the new window.
    /// </summary>
    [ObservableProperty] private JanelaLoja _janela;

    /// <summary>
    /// Becomes true only inside Mostrar, so it stays false until the first successful read and is
    /// not reset by a later failure.
    /// </summary>
    [ObservableProperty] private bool _carregado;
    [ObservableProperty] private bool _lojaSemVendas;
    [ObservableProperty] private string _erro = "";

    /// <summary>
    /// Placeholder cards with empty text, shown before the first load; Mostrar replaces all three
    /// in the same order.
    /// </summary>
    public ObservableCollection<CartaoPeriodo> Periodos { get; } =
    [
        new("HOJE", "", "", "", true),
        new("ESTA SEMANA", "", "", "", true),
        new("ESTE MÊS", "", "", "", true),
    ];

    [ObservableProperty] private bool _caixaAberto;
    [ObservableProperty] private string _caixaValor = "";
    [ObservableProperty] private string _caixaDetalhe = "";

    public ObservableCollection<LinhaBarra> Formas { get; } = [];

    public ObservableCollection<LinhaBarra> MaisVendidos { get; } = [];

    [ObservableProperty] private bool _mostrarLucro;
    [ObservableProperty] private string _lucroValor = "";
    [ObservableProperty] private string _lucroDetalhe = "";
    [ObservableProperty] private string _lucroFora = "";

    public ObservableCollection<PainelViewModel.Barra> Dias { get; } = [];

    [ObservableProperty] private string _acabandoTexto = "";
    [ObservableProperty] private bool _temAcabando;

    public ObservableCollection<ItemAcabando> Acabando { get; } = [];

    [ObservableProperty] private string _fiadoTotal = "";
    [ObservableProperty] private string _fiadoDetalhe = "";
    [ObservableProperty] private bool _temFiado;
    [ObservableProperty] private bool _semVendasNaJanela;

    public ObservableCollection<LinhaBarra> MaioresFiados { get; } = [];

    // Troca a leitura quando se escolhe outra janela.
    partial void OnJanelaChanged(JanelaLoja value)
    {
        // The generator only raises Janela, so the derived properties below must be raised here or
        // the view would keep stale radio states and labels.
        OnPropertyChanged(nameof(JanelaHoje));
        OnPropertyChanged(nameof(JanelaSemana));
        OnPropertyChanged(nameof(JanelaMes));
        OnPropertyChanged(nameof(DaJanela));
        // Fire-and-forget: CarregarAgoraAsync catches its own errors into Erro, so nothing is lost
        // by discarding the task.
        _ = CarregarAsync();
    }

    /// <summary>
    /// Setters act only on true, so a radio button being unchecked never changes the window; only
    /// the checked one sets Janela.
    /// </summary>
    public bool JanelaHoje { get => Janela == JanelaLoja.Hoje; set { if (value) Janela = JanelaLoja.Hoje; } }
    public bool JanelaSemana { get => Janela == JanelaLoja.Semana; set { if (value) Janela = JanelaLoja.Semana; } }
    public bool JanelaMes { get => Janela == JanelaLoja.Mes; set { if (value) Janela = JanelaLoja.Mes; } }

    /// <summary>"hoje" / "nesta semana" / "neste mês".</summary>
    public string DaJanela => Janela switch
    {
        JanelaLoja.Hoje => "hoje",
        JanelaLoja.Semana => "nesta semana",
        _ => "neste mês"
    };

    /// <summary>
    /// The load currently running. While it is unfinished, CarregarAsync adds a continuation that
    /// calls itself again on the UI context. That continuation is not stored here, so each call
    /// made during one load queues its own reload. This must be called with a synchronization
    /// context present, normally the UI thread.
    /// </summary>
    private Task? _carga;

    /// <summary>
    /// Uma leitura por vez: se outra ainda corre, a nova só começa quando ela termina,
    /// para a tela ficar com a janela escolhida por último.
    /// </summary>
    public Task CarregarAsync() => _carga is null || _carga.IsCompleted
        ? _carga = CarregarAgoraAsync()
        : _carga.ContinueWith(_ => CarregarAsync(), TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();

    private async Task CarregarAgoraAsync()
    {
        // The window is read on the calling thread before Task.Run, so a queued reload picks up
        // the latest selection when it starts.
        var janela = Janela;
        try
        {
            // After the await, execution resumes on the captured context, so Mostrar fills the
            // observable collections there and not on the worker thread.
            Mostrar(await Task.Run(() => Ler(janela)));
            Erro = "";
        }
        catch (Exception erro)
        {
            // Three message sources: a fixed text when the database cannot be reached, a
            // business-rule message as is, otherwise the innermost exception's message.
            Erro = "Não foi possível ler o painel: " + (FalhaBanco.SemConexao(erro)
                ? "Sem conexão com o servidor de banco de dados."
                : erro is PrireFen.Dominio.RegraNegocioException mensagem ? mensagem.Message : erro.GetBaseException().Message);
        }
    }

    internal void Mostrar(ResumoLoja r)
    {
        LojaSemVendas = r.LojaSemVendas;

        Periodos.Clear();
        Periodos.Add(Cartao("HOJE", r.Hoje, "de ontem até esta hora"));
        Periodos.Add(Cartao("ESTA SEMANA", r.Semana, "da semana passada"));
        Periodos.Add(Cartao("ESTE MÊS", r.Mes, "do mês passado"));

        // Three cases: open with a known cash amount shows the amount, open without one shows
        // "Caixa aberto", closed shows the prompt to open it.
        CaixaAberto = r.CaixaAberto;
        (CaixaValor, CaixaDetalhe) = r.CaixaAberto && r.DinheiroNoCaixa is { } dinheiro
            ? (Moeda(dinheiro), "dinheiro esperado na gaveta")
            : r.CaixaAberto ? ("Caixa aberto", "pronto para vender") : ("Caixa fechado", "Abra o caixa para vender.");

        // Largest total, or 0 when there are no rows, in which case Proporcao gives 0. Example:
        // totals 200 and 50 give bars of 1.0 and 0.25.
        var maiorForma = r.Formas.Select(f => f.Total).DefaultIfEmpty(0m).Max();
        Formas.Clear();
        foreach (var (forma, total, vendas) in r.Formas)
            Formas.Add(new LinhaBarra(NomeForma(forma), Moeda(total), vendas == 1 ? "1 venda" : $"{vendas} vendas", Proporcao(total, maiorForma)));
        // An empty list of payment methods is what marks the window as having no sales.
        SemVendasNaJanela = r.Formas.Count == 0;

        var maiorProduto = r.MaisVendidos.Select(p => p.Valor).DefaultIfEmpty(0m).Max();
        MaisVendidos.Clear();
        foreach (var produto in r.MaisVendidos)
            MaisVendidos.Add(new LinhaBarra(produto.Rotulo, Moeda(produto.Valor), "", Proporcao(produto.Valor, maiorProduto)));

        // A missing profit estimate is treated as all zeros, so MostrarLucro turns false and the
        // profit card hides.
        var lucro = r.Lucro ?? new LucroEstimado(0, 0, 0);
        MostrarLucro = lucro.VendasComCusto > 0;
        LucroValor = Moeda(lucro.Lucro);
        LucroDetalhe = "sobre " + Moeda(lucro.VendasComCusto) + " de vendas com custo cadastrado";
        LucroFora = lucro.VendasSemCusto > 0
            ? Moeda(lucro.VendasSemCusto) + " vendidos sem custo ficaram de fora"
            : "";

        // Floor of 1 avoids dividing by zero. Heights span 2 to 98. Example: max 500 and a day of
        // 250 give 0.5 × 96 + 2 = 50.
        var maior = Math.Max(1m, r.Ultimos14Dias.Select(p => p.Valor).DefaultIfEmpty(1m).Max());
        Dias.Clear();
        foreach (var dia in r.Ultimos14Dias)
            Dias.Add(new PainelViewModel.Barra(dia.Rotulo, dia.Valor, (double)(dia.Valor / maior) * 96d + 2d, dia.Rotulo + ": " + Moeda(dia.Valor)));

        // Stock is printed with up to three decimals in pt-BR. Trim drops the trailing space when
        // the unit is empty, e.g. 2.5 and "kg" give "2,5 kg".
        Acabando.Clear();
        foreach (var produto in r.Acabando)
            Acabando.Add(new ItemAcabando(produto.Nome, (produto.EstoqueAtual.ToString("#,##0.###", PtBr) + " " + produto.Unidade).Trim()));
        // The flag and text use AcabandoTotal, not the number of items in the list.
        TemAcabando = r.AcabandoTotal > 0;
        AcabandoTexto = r.AcabandoTotal switch
        {
            0 => "Nenhum produto no mínimo.",
            1 => "1 produto no mínimo ou abaixo",
            var n => $"{n} produtos no mínimo ou abaixo"
        };

        TemFiado = r.ClientesDevendo > 0;
        FiadoTotal = Moeda(r.FiadoAReceber);
        FiadoDetalhe = r.ClientesDevendo switch
        {
            0 => "Ninguém devendo.",
            1 => "1 cliente devendo",
            var n => $"{n} clientes devendo"
        };

        // Same scaling as the payment methods: the biggest debt gets a full bar.
        var maiorFiado = r.MaioresFiados.Select(f => f.Devendo).DefaultIfEmpty(0m).Max();
        MaioresFiados.Clear();
        foreach (var (nome, devendo) in r.MaioresFiados)
            MaioresFiados.Add(new LinhaBarra(nome, Moeda(devendo), "", Proporcao(devendo, maiorFiado)));

        // Set last, so the view switches from its loading state only once every section is filled.
        Carregado = true;
    }

    /// <summary>
    /// Acima is true for zero or positive change. A null Variacao makes the lifted comparison
    /// false.
    /// </summary>
    private static CartaoPeriodo Cartao(string rotulo, PeriodoLoja p, string anterior) => new(
        rotulo, Moeda(p.Vendido),
        p.Vendas == 1 ? "1 venda" : p.Vendas.ToString("N0", PtBr) + " vendas",
        Comparacao(p, anterior), p.Variacao >= 0m);

    /// <summary>"5% acima da semana passada" — "igual" quando não mudou, que é mais honesto que "0% acima".</summary>
    public static string Comparacao(PeriodoLoja p, string anterior)
    {
        // No variation (null) gives an empty comparison.
        if (p.Variacao is not decimal v) return "";
        if (v > 0) return v.ToString("N0", PtBr) + "% acima " + anterior;
        // Rewrites the preposition so it reads correctly after "igual": "da semana passada"
        // becomes "igual à semana passada", "do mês passado" becomes "igual ao mês passado", and
        // "de ontem…" becomes "igual a ontem…". Needs anterior to have at least three characters.
        if (v == 0) return "igual " + (anterior[..3] switch { "de " => "a ", "da " => "à ", _ => "ao " }) + anterior[3..];
        // A drop is shown as a positive number followed by "abaixo", e.g. -12 gives "12% abaixo".
        return (-v).ToString("N0", PtBr) + "% abaixo " + anterior;
    }

    public static string NomeForma(FormaPagamento f) => f switch
    {
        FormaPagamento.Dinheiro => "Dinheiro",
        FormaPagamento.Pix => "Pix",
        FormaPagamento.Debito => "Débito",
        FormaPagamento.Credito => "Crédito",
        FormaPagamento.Fiado => "Fiado",
        FormaPagamento.ValeTroca => "Vale-troca",
        FormaPagamento.Crediario => "Crediário",
        _ => "Outra"
    };

    /// <summary>
    /// Fixed culture, so the format does not depend on the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// For example 1234.5 gives "R$ 1.234,50".
    /// </summary>
    private static string Moeda(decimal v) => v.ToString("C2", PtBr);

    /// <summary>Uma barra, em fração da maior: mínimo de 0,02 para o valor nunca sumir de vista.</summary>
    private static double Proporcao(decimal v, decimal max) => max > 0 ? Math.Max(0.02, (double)(v / max)) : 0;

    public sealed record CartaoPeriodo(string Rotulo, string Valor, string Vendas, string Comparacao, bool Acima);

    public sealed record LinhaBarra(string Rotulo, string Valor, string Detalhe, double Proporcao);

    public sealed record ItemAcabando(string Nome, string Saldo);

    // Os botões do painel.
    [RelayCommand]
    private Task AbrirCaixa() => Navegacao.IrParaAsync("Vendas");

    [RelayCommand]
    private Task VerClientes() => VerClientesDevendoAsync();

    [RelayCommand]
    private Task UsarCelular() => Navegacao.IrParaAsync("AcessoMobile");

    /// <summary>Abre a tela de clientes já mostrando só quem está devendo.</summary>
    private static async Task VerClientesDevendoAsync()
    {
        // The filter is set only when navigation returns the clients view model; on null nothing
        // happens.
        if (await Navegacao.IrParaAsync<ClientesViewModel>("Clientes") is { } clientes)
            clientes.SomenteDevedores = true;
    }

    [RelayCommand]
    private static async Task VerAcabando()
    {
        if (await Navegacao.IrParaAsync<ProdutosViewModel>("Produtos") is { } produtos)
            produtos.SomenteEstoqueBaixo = true;
    }

    [RelayCommand]
    private static async Task CadastrarProduto()
    {
        // After opening the products screen, runs its new-product command so the form opens
        // directly.
        if (await Navegacao.IrParaAsync<ProdutosViewModel>("Produtos") is { } produtos)
            await produtos.NovoCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task ListaCompras()
    {
        try
        {
            // Generation and saving run off the UI thread. The report covers today only, and the
            // file name carries the time to the minute.
            var caminho = await Task.Run(() =>
            {
                var relatorio = new RelatorioServico().Gerar(TipoRelatorio.ListaCompras, DateTime.Today, DateTime.Today);
                relatorio.GeradoPor = Sessao.Usuario?.Nome ?? "";
                Directory.CreateDirectory(RelatoriosViewModel.PastaRelatorios);
                var arquivo = Path.Combine(RelatoriosViewModel.PastaRelatorios, $"lista-de-compras-{DateTime.Now:yyyy-MM-dd-HHmm}.pdf");
                ExportadorPdf.Salvar(relatorio, arquivo);
                return arquivo;
            });
            // Recorded only after the PDF was written successfully.
            Auditoria.Registrar(Sessao.UsuarioId, "Relatório exportado", "Lista de compras (PDF) · Início", "Desktop");
            // UseShellExecute opens the file with the system's default PDF program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception erro)
        {
            // Any failure in generation, saving, auditing or opening goes to an error dialog
            // instead of escaping the command.
            Dialogo.Erro(erro);
        }
    }
}
