/*
 * Holds the finance module's WPF dialogs: creating or editing a payable or receivable title,
 * settling an instalment, cancelling a title, and registering a financial account. Each window
 * derives from FinanceiroJanela and is built only through its static Abrir, which runs the private
 * constructor and returns what Mostrar reports. The constructor builds its fields with the base
 * helpers and lays them out with Adicionar. The SalvarAsync override reads and checks the fields,
 * throws RegraNegocioException with a user message on bad input, and runs the FinanceiroServico
 * call on the thread pool through Task.Run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Cadastro de título (a pagar ou a receber). A mesma janela serve para criar e
/// para editar um título.
/// </summary>
public partial class FinanceiroTituloWindow : FinanceiroJanela
{
    /// <summary>
    /// Chooses between supplier and customer lists, the plan nature (expense or revenue) and the
    /// wording of every label.
    /// </summary>
    private readonly TipoTitulo _tipo;
    /// <summary>
    /// Null means a new entry: it drives the title, the button text, whether the instalment panel
    /// shows, and whether saving calls Criar or Editar.
    /// </summary>
    private readonly TituloLinha? _editar;

    private readonly TextBox _descricao;
    private readonly TextBox _documento;
    private readonly ComboBox _pessoa;
    private readonly ComboBox _plano;
    private readonly ComboBox _centro;
    private readonly DatePicker _emissao;
    private readonly TextBox _valor;
    private readonly TextBox _parcelas;
    private readonly DatePicker _vencimento;
    private readonly ComboBox _intervalo;
    private readonly TextBox _dias;
    private readonly TextBox _obs;
    private readonly ItemsControl _previa;
    private readonly TextBlock _previaInfo;
    private readonly StackPanel _painelParcelas;
    private Border? _previaBorda;
    private readonly StackPanel _diasCampo;
    /// <summary>
    /// Trimmed name the title had when the window opened; LerPessoa compares against it to keep the
    /// stored link when the user leaves the name unchanged.
    /// </summary>
    private string _pessoaInicial;

    public static bool Abrir(TipoTitulo tipo, TituloLinha? editar,
        IReadOnlyList<PlanoConta> planos, IReadOnlyList<CentroCusto> centros,
        IReadOnlyList<Fornecedor> fornecedores, IReadOnlyList<Cliente> clientes)
        => new FinanceiroTituloWindow(tipo, editar, planos, centros, fornecedores, clientes).Mostrar();

    /// <summary>
    /// The base receives title, subtitle, button text and a width of 640, all chosen by whether
    /// this is a new title and whether it is payable.
    /// </summary>
    private FinanceiroTituloWindow(TipoTitulo tipo, TituloLinha? editar,
        IReadOnlyList<PlanoConta> planos, IReadOnlyList<CentroCusto> centros,
        IReadOnlyList<Fornecedor> fornecedores, IReadOnlyList<Cliente> clientes)
        : base(editar is null
                ? (tipo == TipoTitulo.Pagar ? "Nova conta a pagar" : "Nova conta a receber")
                : (tipo == TipoTitulo.Pagar ? "Editar conta a pagar" : "Editar conta a receber"),
            editar is null
                ? "Em mais de uma parcela, cada parcela vira um título com o próprio vencimento."
                : $"Parcela {editar.ParcelaTexto} · {editar.Situacao}. Forma de pagamento e conta ficam na baixa.",
            editar is null ? "Lançar" : "Salvar", comprimento: 640)
    {
        _tipo = tipo;
        _editar = editar;
        var pagar = tipo == TipoTitulo.Pagar;

        _descricao = Texto(150, editar?.Descricao);
        _documento = Texto(60, editar?.Documento);

        // Caixa editável: escolhe do cadastro ou digita um nome livre.
        _pessoa = new ComboBox
        {
            IsEditable = true, MaxDropDownHeight = 360, DisplayMemberPath = "Nome",
            ItemsSource = pagar ? fornecedores : clientes
        };
        // Looks up the linked supplier or customer by id; if the id is not in the given list, the
        // box falls back to showing the stored name as free text.
        object? pessoaCadastro = editar is null ? null
            : pagar ? fornecedores.FirstOrDefault(f => f.Id == editar.FornecedorId)
                    : clientes.FirstOrDefault(c => c.Id == editar.ClienteId);
        if (pessoaCadastro is not null) _pessoa.SelectedItem = pessoaCadastro;
        else _pessoa.Text = editar?.Pessoa ?? "";
        _pessoaInicial = (editar?.Pessoa ?? "").Trim();

        // Plano do lado do título (despesa a pagar, receita a receber); o plano atual do título
        // entra mesmo inativo, para a edição não perder a classificação.
        var natureza = pagar ? NaturezaConta.Despesa : NaturezaConta.Receita;
        var listaPlanos = planos.Where(p => p.Ativo && p.Natureza == natureza).ToList();
        PlanoConta? planoAtual = null;
        // Runs only when the edited title has a plan id.
        if (editar?.PlanoContaId is int pid)
        {
            planoAtual = planos.FirstOrDefault(p => p.Id == pid);
            // When the plan is not in the list at all, one is rebuilt from the display text, split
            // at the first space into code and name; "3.1 Energia" gives Codigo "3.1" and Nome
            // "Energia", while text with no space leaves Nome empty.
            if (planoAtual is null)
            {
                var partes = (editar.Plano ?? "").Split(' ', 2);
                planoAtual = new PlanoConta { Id = pid, Codigo = partes[0], Nome = partes.Length > 1 ? partes[1] : "" };
            }
            // Putting the current plan at the top keeps it selectable even if it is inactive or of
            // the other nature and was filtered out above.
            if (!listaPlanos.Contains(planoAtual)) listaPlanos.Insert(0, planoAtual);
        }
        // Adds the "no classification" choice; in SalvarAsync, any selected item that is not a
        // PlanoConta is saved as a null plan id.
        var opcoesPlano = ComNenhum(listaPlanos, "(sem classificação)");
        _plano = Combo(opcoesPlano, planoAtual ?? opcoesPlano[0]);

        var listaCentros = centros.Where(c => c.Ativo).ToList();
        CentroCusto? centroAtual = null;
        if (editar?.CentroCustoId is int cid)
        {
            // Same rule as the plan: an unknown centre id is rebuilt from the stored name so
            // editing keeps the current value.
            centroAtual = centros.FirstOrDefault(c => c.Id == cid) ?? new CentroCusto { Id = cid, Nome = editar.CentroCusto ?? "" };
            if (!listaCentros.Contains(centroAtual)) listaCentros.Insert(0, centroAtual);
        }
        var opcoesCentro = ComNenhum(listaCentros);
        _centro = Combo(opcoesCentro, centroAtual ?? opcoesCentro[0]);

        var hoje = DateOnly.FromDateTime(DateTime.Today);
        _emissao = Data(editar?.Emissao ?? hoje);
        _valor = Valor(editar?.Valor);
        _vencimento = Data(editar?.Vencimento ?? hoje);
        // Starts at one instalment; on edit this field is hidden and never read.
        _parcelas = Texto(3, "1");
        // Index 0 is monthly and index 1 is every N days; IntervaloDias and the visibility of the
        // days field both depend on this order.
        _intervalo = new ComboBox { ItemsSource = new[] { "Mensal (mesmo dia do mês)", "A cada N dias" }, SelectedIndex = 0 };
        _dias = Texto(3, "30");
        _obs = Texto(500, editar?.Observacao);
        _obs.TextWrapping = TextWrapping.Wrap;
        _obs.AcceptsReturn = true;
        _obs.MinHeight = 54;

        // Prévia das parcelas: número, vencimento e valor de cada uma.
        var linha = new FrameworkElementFactory(typeof(TextBlock));
        // The template is built in code. Each ParcelaPrevista row renders number, due date and
        // value, for example "2ª parcela · <date> · R$ 50,00".
        linha.SetValue(TextBlock.MarginProperty, new Thickness(0, 1, 0, 1));
        linha.SetBinding(TextBlock.TextProperty, new System.Windows.Data.MultiBinding
        {
            StringFormat = "{0}ª parcela · {1:dd/MM/yyyy} · {2:C2}",
            Bindings =
            {
                new System.Windows.Data.Binding(nameof(ParcelaPrevista.Numero)),
                new System.Windows.Data.Binding(nameof(ParcelaPrevista.Vencimento)),
                new System.Windows.Data.Binding(nameof(ParcelaPrevista.Valor))
            }
        });
        _previa = new ItemsControl { ItemTemplate = new DataTemplate { VisualTree = linha } };
        _previaInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        // Starts collapsed; AtualizarPrevia shows it only after a preview has been calculated.
        _previaBorda = new Border
        {
            Background = (Brush)FindResource("Fundo"), BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(1), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 12),
            Child = new ScrollViewer { Content = _previa, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Visibility = Visibility.Collapsed
        };
        // The days field is visible only while "A cada N dias" is selected.
        _diasCampo = Campo("INTERVALO (DIAS)", _dias);
        _diasCampo.Visibility = Visibility.Collapsed;
        _painelParcelas = new StackPanel();
        _painelParcelas.Children.Add(Colunas(Campo("Nº DE PARCELAS", _parcelas), Campo("PERIODICIDADE", _intervalo), _diasCampo));
        _painelParcelas.Children.Add(_previaInfo);
        _painelParcelas.Children.Add(_previaBorda);
        // On edit the title already is a single instalment, so the whole instalment block is
        // hidden.
        if (editar is not null) _painelParcelas.Visibility = Visibility.Collapsed;

        Adicionar(Campo("DESCRIÇÃO *", _descricao));
        Adicionar(Colunas(Campo(pagar ? "FORNECEDOR / FAVORECIDO" : "CLIENTE", _pessoa), Campo("DOCUMENTO", _documento)));
        Adicionar(Colunas(Campo("PLANO DE CONTAS", _plano), Campo("CENTRO DE CUSTO", _centro)));
        Adicionar(Colunas(Campo("EMISSÃO *", _emissao),
            Campo(editar is null ? "VALOR TOTAL (R\u2060$) *" : "VALOR (R\u2060$) *", _valor),
            Campo(editar is null ? "1º VENCIMENTO *" : "VENCIMENTO *", _vencimento)));
        Adicionar(_painelParcelas);
        Adicionar(Campo("OBSERVAÇÃO", _obs, 4));

        // A prévia só existe no lançamento; na edição o título já tem a sua parcela.
        if (editar is null)
        {
            // Every input the preview depends on recalculates it as the user types.
            _valor.TextChanged += (_, _) => AtualizarPrevia();
            _parcelas.TextChanged += (_, _) => AtualizarPrevia();
            _dias.TextChanged += (_, _) => AtualizarPrevia();
            _vencimento.SelectedDateChanged += (_, _) => AtualizarPrevia();
            _intervalo.SelectionChanged += (_, _) =>
            {
                _diasCampo.Visibility = _intervalo.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
                AtualizarPrevia();
            };
            // Initial call so the hint text appears before any input.
            AtualizarPrevia();
        }

        Loaded += (_, _) => _descricao.Focus();
    }

    /// <summary>
    /// Returns 0 for the monthly option and also when the days text does not parse; with index 1
    /// and text "abc" this gives 0, which the callers turn into an error message.
    /// </summary>
    private int IntervaloDias => _intervalo.SelectedIndex == 1 && int.TryParse(_dias.Text, out var d) ? d : 0; 

    /// <summary>
    /// Recomputes the instalment preview from value, count, first due date and interval. Incomplete
    /// input shows a neutral hint, and rule errors show in the danger colour, so typing never
    /// raises an error out of the window.
    /// </summary>
    private void AtualizarPrevia()
    {
        try
        {
            // Requires a positive total, a count that parses and a chosen date; any further limit
            // on the count is left to CalcularParcelas, whose RegraNegocioException is caught
            // below.
            if (!Numero.TentarLer(_valor.Text, out var total) || total <= 0
                || !int.TryParse(_parcelas.Text, out var n) || _vencimento.SelectedDate is null)
            {
                _previa.ItemsSource = null;
                if (_previaBorda != null) _previaBorda.Visibility = Visibility.Collapsed;
                _previaInfo.Text = "Informe valor, parcelas e 1º vencimento para ver as parcelas.";
                _previaInfo.Foreground = (Brush)FindResource("TextoSuave");
                return;
            }
            // Checked here because IntervaloDias returns 0 for a bad days value, and 0 is also
            // what the monthly option sends.
            if (_intervalo.SelectedIndex == 1 && IntervaloDias <= 0)
                throw new RegraNegocioException("Informe o intervalo em dias (ex.: 30).");

            var parcelas = FinanceiroServico.CalcularParcelas(total, n,
                DateOnly.FromDateTime(_vencimento.SelectedDate.Value), IntervaloDias);
            _previa.ItemsSource = parcelas;

            if (_previaBorda != null) _previaBorda.Visibility = Visibility.Visible;
            // For three instalments the summary reads "3 parcelas · total R$ 100,00", a sum over
            // the calculated values, so any rounding across instalments shows in the total.
            _previaInfo.Text = parcelas.Count == 1
                ? $"Parcela única de {parcelas[0].Valor:C2}."
                : $"{parcelas.Count} parcelas · total {parcelas.Sum(p => p.Valor):C2}";
            _previaInfo.Foreground = (Brush)FindResource("TextoSuave");
        }
        catch (RegraNegocioException ex)
        {
            // Clears the list and hides the border so an outdated preview never stays next to an
            // error.
            _previa.ItemsSource = null;
            if (_previaBorda != null) _previaBorda.Visibility = Visibility.Collapsed;
            _previaInfo.Text = ex.Message;
            _previaInfo.Foreground = (Brush)FindResource("Perigo");
        }
    }

    /// <summary>Resolve o texto digitado na caixa da pessoa em fornecedor/cliente.</summary>
    private (int? fornecedor, int? cliente, string? nome) LerPessoa()
    {
        var texto = _pessoa.Text?.Trim() ?? "";
        switch (_pessoa.SelectedItem)
        {
            // Choosing an entry and then editing its text makes the names differ, so the typed
            // text is saved as a free name with no id.
            case Fornecedor f when f.Nome == texto:
                return (f.Id, null, null);
            case Cliente c when c.Nome == texto:
                return (null, c.Id, null);
        }
        // Keeps the stored link when the person is missing from the list, or is one the box could
        // not select, as long as the name was not touched.
        if (_editar is not null && texto == _pessoaInicial && (_editar.FornecedorId ?? _editar.ClienteId) is not null)
            return (_editar.FornecedorId, _editar.ClienteId, null);
        return (null, null, texto.Length == 0 ? null : texto);
    }

    protected override async Task SalvarAsync()
    {
        var (fornecedor, cliente, nomeLivre) = LerPessoa();
        var planoId = (_plano.SelectedItem as PlanoConta)?.Id;
        var centroId = (_centro.SelectedItem as CentroCusto)?.Id;
        var emissao = LerData(_emissao, "a data de emissão");
        // Read on the UI thread before Task.Run so the lambda captures a plain value.
        var usuario = Sessao.UsuarioId;

        if (_editar is null)
        {
            // Checked again on save because a preview error does not stop the user from pressing
            // the button.
            if (!int.TryParse(_parcelas.Text, out var n))
                throw new RegraNegocioException("Informe o número de parcelas.");
            if (_intervalo.SelectedIndex == 1 && IntervaloDias <= 0)
                throw new RegraNegocioException("Informe o intervalo em dias (ex.: 30).");

            var dados = new NovoTituloDados
            {
                Tipo = _tipo, Descricao = _descricao.Text, Documento = _documento.Text,
                FornecedorId = fornecedor, ClienteId = cliente, PessoaNome = nomeLivre,
                PlanoContaId = planoId, CentroCustoId = centroId, Emissao = emissao,
                ValorTotal = LerValor(_valor, "o valor total"),
                Parcelas = n,
                PrimeiroVencimento = LerData(_vencimento, "o 1º vencimento"),
                IntervaloDias = IntervaloDias,
                Observacao = _obs.Text
            };
            // The service runs off the UI thread. dados is fully built before the call, so every
            // LerValor and LerData validation has already run.
            await Task.Run(() => new FinanceiroServico().Criar(dados, usuario));
        }
        else
        {
            var dados = new EdicaoTituloDados
            {
                Descricao = _descricao.Text, Documento = _documento.Text,
                FornecedorId = fornecedor, ClienteId = cliente, PessoaNome = nomeLivre,
                PlanoContaId = planoId, CentroCustoId = centroId, Emissao = emissao,
                Vencimento = LerData(_vencimento, "o vencimento"),
                Valor = LerValor(_valor, "o valor"),
                Observacao = _obs.Text
            };
            // The id is copied to a local so the background lambda does not read the window's
            // field.
            var id = _editar.Id;
            await Task.Run(() => new FinanceiroServico().Editar(id, dados, usuario));
        }
    }
}

/// <summary>Baixa de uma parcela (recebimento de cliente ou pagamento a fornecedor).</summary>
public partial class FinanceiroBaixaWindow : FinanceiroJanela
{
    private readonly TituloLinha _titulo;
    private readonly DatePicker _data;
    private readonly ComboBox _conta;
    private readonly ComboBox _forma;
    private readonly TextBox _principal;
    private readonly TextBox _juros;
    private readonly TextBox _desconto;
    private readonly TextBox _obs;
    private readonly TextBlock _total;
    private readonly TextBlock _situacao;

    public static bool Abrir(TituloLinha titulo, IReadOnlyList<ContaFinanceira> contas)
        => new FinanceiroBaixaWindow(titulo, contas).Mostrar();

    /// <summary>
    /// Title, summary line and button text follow whether the title is payable or receivable.
    /// </summary>
    private FinanceiroBaixaWindow(TituloLinha titulo, IReadOnlyList<ContaFinanceira> contas)
        : base(titulo.Tipo == TipoTitulo.Pagar ? "Pagar conta" : "Receber conta",
            $"{titulo.Descricao} · {titulo.PessoaTexto} · parcela {titulo.ParcelaTexto} · vencimento {titulo.Vencimento:dd/MM/yyyy}",
            titulo.Tipo == TipoTitulo.Pagar ? "Confirmar pagamento" : "Confirmar recebimento")
    {
        // Sem conta não há onde lançar o movimento da baixa.
        if (contas.Count == 0)
            throw new RegraNegocioException("Cadastre ao menos uma conta financeira (aba Contas) antes de baixar títulos.");
        _titulo = titulo;
        var pagar = titulo.Tipo == TipoTitulo.Pagar;

        _data = Data(DateOnly.FromDateTime(DateTime.Today));
        // Defaults to the first cash-type account, or to the first account when there is none.
        _conta = Combo(contas, contas.FirstOrDefault(c => c.Tipo == TipoContaFinanceira.Caixa) ?? contas[0], "Nome");
        // Offers only the payment forms in FormaPagamentoRegras.QueEntram, with Pix preselected.
        _forma = ComboEnum(FormaPagamentoRegras.QueEntram, FormaPagamento.Pix, FormaPagamentoTexto.Nome);
        // Prefilled with the open balance, so confirming without changes settles the whole
        // balance.
        _principal = Valor(titulo.Saldo);
        _juros = Valor();
        _desconto = Valor();
        _obs = Texto(300);
        _total = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 18 };
        _situacao = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };

        var resumo = Colunas(Info("VALOR DO TÍTULO", titulo.Valor), Info(pagar ? "JÁ PAGO" : "JÁ RECEBIDO", titulo.ValorPago),
            Info("SALDO", titulo.Saldo));
        resumo.Margin = new Thickness(0, 0, 0, 14);
        Adicionar(resumo);
        Adicionar(Colunas(Campo("DATA *", _data), Campo("CONTA *", _conta), Campo("FORMA *", _forma)));
        Adicionar(Colunas(Campo("VALOR A QUITAR (R\u2060$) *", _principal), Campo("JUROS / MULTA", _juros), Campo("DESCONTO", _desconto)));
        Adicionar(Campo(pagar ? "TOTAL QUE SAI DA CONTA" : "TOTAL QUE ENTRA NA CONTA", _total, 4));
        Adicionar(_situacao);
        Adicionar(Campo("OBSERVAÇÃO", _obs, 4));

        _principal.TextChanged += (_, _) => Atualizar();
        _juros.TextChanged += (_, _) => Atualizar();
        _desconto.TextChanged += (_, _) => Atualizar();
        Atualizar();

        // Selecting all lets the user type a partial amount straight over the prefilled balance.
        Loaded += (_, _) => { _principal.Focus(); _principal.SelectAll(); };
    }

    /// <summary>
    /// Builds a read-only label and currency value pair for the summary row at the top.
    /// </summary>
    private StackPanel Info(string rotulo, decimal valor)
    {
        var painel = new StackPanel();
        painel.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("Rotulo"), Margin = new Thickness(0, 0, 0, 2) });
        painel.Children.Add(new TextBlock { Text = valor.ToString("C2"), FontWeight = FontWeights.SemiBold, FontSize = 15 });
        return painel;
    }

    /// <summary>
    /// Recalculates the total and the status line on every keystroke. For example, 100 + 2,50
    /// interest − 1 discount gives R$ 101,50.
    /// </summary>
    private void Atualizar()
    {
        if (!Numero.TentarLer(_principal.Text, out var principal)
            || !Numero.TentarLer(_juros.Text, out var juros)
            || !Numero.TentarLer(_desconto.Text, out var desconto))
        {
            _total.Text = "—";
            _situacao.Text = "Valor inválido.";
            _situacao.Foreground = (Brush)FindResource("Perigo");
            return;
        }
        // Rounded to cents so the shown total matches currency precision.
        _total.Text = Math.Round(principal + juros - desconto, 2).ToString("C2");

        var restante = _titulo.Saldo - principal;
        // The exceeding case is tested first, so the next branch is reached only when the
        // principal equals the balance. With a balance of 300 and a principal of 120, the last
        // branch shows 180 remaining.
        if (principal > _titulo.Saldo)
        {
            _situacao.Text = $"O valor a quitar passa do saldo ({_titulo.Saldo:C2}). Acréscimos vão em juros/multa.";
            _situacao.Foreground = (Brush)FindResource("Perigo");
        }
        else if (restante <= 0)
        {
            _situacao.Text = "O título ficará quitado.";
            _situacao.Foreground = (Brush)FindResource("PrimariaEscura");
        }
        else
        {
            _situacao.Text = $"Baixa parcial: restarão {restante:C2} em aberto.";
            _situacao.Foreground = (Brush)FindResource("Alerta");
        }
    }

    protected override async Task SalvarAsync()
    {
        var dados = new BaixaDados
        {
            TituloId = _titulo.Id,
            Data = LerData(_data, "a data"),
            Principal = LerValor(_principal, "o valor a quitar"),
            Juros = LerValor(_juros, "juros", false),
            Desconto = LerValor(_desconto, "desconto", false),
            ContaFinanceiraId = (_conta.SelectedItem as ContaFinanceira ?? throw new RegraNegocioException("Escolha a conta financeira.")).Id,
            Forma = LerEnum(_forma, FormaPagamento.Dinheiro),
            Observacao = _obs.Text
        };
        // Read before Task.Run, as in the other windows.
        var usuario = Sessao.UsuarioId;
        await Task.Run(() => new FinanceiroServico().Baixar(dados, usuario));
    }
}

/// <summary>Cancelamento de um título, com motivo obrigatório.</summary>
public partial class FinanceiroCancelarWindow : FinanceiroJanela
{
    private readonly TituloLinha _t;
    private readonly TextBox _motivo;
    private readonly CheckBox _demais;
    /// <summary>
    /// Count returned by the service; it is only set after a successful save.
    /// </summary>
    public int Cancelados { get; private set; }

    /// <summary>
    /// Returns 0 when the dialog is not confirmed, so callers can use the count directly.
    /// </summary>
    public static int Abrir(TituloLinha t)
    {
        var janela = new FinanceiroCancelarWindow(t);
        return janela.Mostrar() ? janela.Cancelados : 0;
    }

    private FinanceiroCancelarWindow(TituloLinha t)
        : base(t.Tipo == TipoTitulo.Pagar ? "Cancelar conta a pagar" : "Cancelar conta a receber",
            $"{t.Descricao} · parcela {t.ParcelaTexto} · {t.Valor:C2} · vencimento {t.Vencimento:dd/MM/yyyy}. " +
            "O título sai das contas em aberto; o histórico fica guardado.",
            "Confirmar cancelamento", comprimento: 500)
    {
        _t = t;
        _motivo = Texto(300);
        // Só faz sentido quando o lançamento tem outras parcelas.
        _demais = new CheckBox
        {
            Content = "Cancelar também as demais parcelas em aberto deste lançamento",
            Visibility = t.TotalParcelas > 1 && t.Grupo is not null ? Visibility.Visible : Visibility.Collapsed
        };

        // The checkbox is visible only when the title has more than one instalment and a group;
        // otherwise it stays unchecked and sends false.
        Adicionar(Campo("MOTIVO *", _motivo));
        Adicionar(_demais);

        Loaded += AoCarregar;
    }

    protected override async Task SalvarAsync()
    {
        var motivo = _motivo.Text;
        // Only blank or whitespace input is rejected; the text goes to the service as typed,
        // without trimming.
        if (string.IsNullOrWhiteSpace(motivo))
            throw new RegraNegocioException("Informe o motivo do cancelamento.");
        // IsChecked is nullable, so only an explicit true asks for the other instalments to be
        // cancelled too.
        var demais = _demais.IsChecked == true;
        var id = _t.Id;
        var usuario = Sessao.UsuarioId;
        // The service result, the number of titles cancelled, becomes the value Abrir returns.
        Cancelados = await Task.Run(() => new FinanceiroServico().Cancelar(id, motivo, usuario, demais));
    }

    private void AoCarregar(object sender, RoutedEventArgs e) => _motivo.Focus();
}

/// <summary>Cadastro de conta financeira (caixa, banco e similares).</summary>
public partial class FinanceiroContaWindow : FinanceiroJanela
{
    /// <summary>
    /// Null for a new account; its Id is reused on save.
    /// </summary>
    private readonly ContaFinanceira? _editar;
    private readonly TextBox _nome;
    private readonly ComboBox _tipo;
    private readonly TextBox _banco;
    private readonly TextBox _agencia;
    private readonly TextBox _numero;
    private readonly TextBox _saldo;
    private readonly DatePicker _dataSaldo;
    private readonly CheckBox _ativa;

    public static bool Abrir(ContaFinanceira? editar) => new FinanceiroContaWindow(editar).Mostrar();

    private FinanceiroContaWindow(ContaFinanceira? editar)
        : base(editar is null ? "Nova conta financeira" : "Editar conta financeira",
            "Onde o dinheiro da empresa fica: caixa, conta no banco, poupança, cartão ou cofre.", "Salvar")
    {
        _editar = editar;
        _nome = Texto(80, editar?.Nome);
        // New accounts default to ContaCorrente.
        _tipo = Enum(editar?.Tipo ?? TipoContaFinanceira.ContaCorrente);
        _banco = Texto(60, editar?.Banco);
        _agencia = Texto(10, editar?.Agencia);
        _numero = Texto(20, editar?.Numero);
        _saldo = Valor(editar?.SaldoInicial);
        _dataSaldo = Data(editar?.DataSaldoInicial ?? DateOnly.FromDateTime(DateTime.Today));
        // New accounts start active.
        _ativa = new CheckBox { Content = "Ativa", IsChecked = editar?.Ativo ?? true, Margin = new Thickness(0, 4, 0, 0) };

        Adicionar(Colunas(Campo("NOME *", _nome), Campo("TIPO *", _tipo)));
        Adicionar(Colunas(Campo("BANCO", _banco), Campo("AGÊNCIA", _agencia), Campo("NÚMERO DA CONTA", _numero)));
        Adicionar(Colunas(Campo("SALDO INICIAL (R\u2060$)", _saldo), Campo("DATA DO SALDO INICIAL *", _dataSaldo)));
        // States the rule behind the initial-balance date for the user.
        Adicionar(Nota("O saldo inicial é o que havia na conta no começo dessa data. Lançamentos anteriores a ela não somam no saldo."));
        Adicionar(_ativa);

        Loaded += AoCarregar;
    }

    protected override async Task SalvarAsync()
    {
        // A new account is sent with Id 0, and an edited one keeps its existing Id.
        var dados = new ContaFinanceira
        {
            Id = _editar?.Id ?? 0,
            Nome = _nome.Text,
            Tipo = LerEnum(_tipo, TipoContaFinanceira.Outra),
            Banco = _banco.Text,
            Agencia = _agencia.Text,
            Numero = _numero.Text,
            SaldoInicial = LerValor(_saldo, "o saldo inicial", false),
            DataSaldoInicial = LerData(_dataSaldo, "a data do saldo inicial"),
            Ativo = _ativa.IsChecked == true
        };
        var usuario = Sessao.UsuarioId;
        // The save runs on the thread pool with the user id captured before the call.
        await Task.Run(() => new FinanceiroServico().SalvarConta(dados, usuario));
    } 

    private void AoCarregar(object sender, RoutedEventArgs e) => _nome.Focus();
}
