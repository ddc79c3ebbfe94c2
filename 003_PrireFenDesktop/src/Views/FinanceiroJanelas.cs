using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Cadastro de título (a pagar ou a receber). A mesma janela serve para criar e
/// para editar um título.
/// </summary>
public partial class FinanceiroTituloWindow : FinanceiroJanela
{
    private readonly TipoTitulo _tipo;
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
    private string _pessoaInicial;

    public static bool Abrir(TipoTitulo tipo, TituloLinha? editar,
        IReadOnlyList<PlanoConta> planos, IReadOnlyList<CentroCusto> centros,
        IReadOnlyList<Fornecedor> fornecedores, IReadOnlyList<Cliente> clientes)
        => new FinanceiroTituloWindow(tipo, editar, planos, centros, fornecedores, clientes).Mostrar();

    /// <summary>
    /// Zero unless the day-interval option (index 1) is chosen and the days box parses. A bad or
    /// empty box under index 1 also gives zero, so callers must check that case themselves.
    /// </summary>
    private int IntervaloDias => _intervalo.SelectedIndex == 1 && int.TryParse(_dias.Text, out var d) ? d : 0; 

    private void AtualizarPrevia()
    {
        try
        {
            // The preview clears quietly on incomplete input. Any other problem surfaces as a
            // RegraNegocioException and is shown in red by the catch below.
            if (!Numero.TentarLer(_valor.Text, out var total) || total <= 0
                || !int.TryParse(_parcelas.Text, out var n) || _vencimento.SelectedDate is null)
            {
                _previa.ItemsSource = null;
                if (_previaBorda != null) _previaBorda.Visibility = Visibility.Collapsed;
                _previaInfo.Text = "Informe valor, parcelas e 1º vencimento para ver as parcelas.";
                _previaInfo.Foreground = (Brush)FindResource("TextoSuave");
                return;
            }
            // Needed because IntervaloDias turns unreadable days into 0, and the preview would
            // otherwise be built as if no interval were chosen.
            if (_intervalo.SelectedIndex == 1 && IntervaloDias <= 0)
                throw new RegraNegocioException("Informe o intervalo em dias (ex.: 30).");

            var parcelas = FinanceiroServico.CalcularParcelas(total, n,
                DateOnly.FromDateTime(_vencimento.SelectedDate.Value), IntervaloDias);
            _previa.ItemsSource = parcelas;

            if (_previaBorda != null) _previaBorda.Visibility = Visibility.Visible;
            _previaInfo.Text = parcelas.Count == 1
                ? $"Parcela única de {parcelas[0].Valor:C2}."
                : $"{parcelas.Count} parcelas · total {parcelas.Sum(p => p.Valor):C2}";
            _previaInfo.Foreground = (Brush)FindResource("TextoSuave");
        }
        catch (RegraNegocioException ex)
        {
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
            // The combo is editable, so the selection can outlive edits to the text. A link is
            // kept only while the selected item's name still equals the typed text.
            case Fornecedor f when f.Nome == texto:
                return (f.Id, null, null);
            case Cliente c when c.Nome == texto:
                return (null, c.Id, null);
        }
        // When editing with the person text untouched, the existing supplier or client link is
        // kept even though nothing is selected in the combo.
        if (_editar is not null && texto == _pessoaInicial && (_editar.FornecedorId ?? _editar.ClienteId) is not null)
            return (_editar.FornecedorId, _editar.ClienteId, null);
        // Empty text means no person at all. Any other unmatched text is sent as a free-typed name
        // with no supplier or client id.
        return (null, null, texto.Length == 0 ? null : texto);
    }

    protected override async Task SalvarAsync()
    {
        var (fornecedor, cliente, nomeLivre) = LerPessoa();
        var planoId = (_plano.SelectedItem as PlanoConta)?.Id;
        var centroId = (_centro.SelectedItem as CentroCusto)?.Id;
        var emissao = LerData(_emissao, "a data de emissão");
        var usuario = Sessao.UsuarioId;

        // Creation sends a count, first due date and interval. Editing sends a single due date and
        // value and never the installment fields.
        if (_editar is null)
        {
            // The values are checked again here because saving does not rely on the preview having
            // succeeded.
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
            // Every control is read on the UI thread before Task.Run, since WPF controls cannot be
            // touched from the worker thread.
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
            // The id is copied into a local so the lambda captures a plain value instead of the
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

    private StackPanel Info(string rotulo, decimal valor)
    {
        var painel = new StackPanel();
        painel.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("Rotulo"), Margin = new Thickness(0, 0, 0, 2) });
        painel.Children.Add(new TextBlock { Text = valor.ToString("C2"), FontWeight = FontWeights.SemiBold, FontSize = 15 });
        return painel;
    }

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
        // Interest adds and discount subtracts, rounded to cents. For example, 100.00 + 2.50 −
        // 1.00 shows 101.50.
        _total.Text = Math.Round(principal + juros - desconto, 2).ToString("C2");

        // Only the principal reduces the balance. With a balance of 300.00 and a principal of
        // 120.00, 180.00 stays open whatever the interest or discount.
        var restante = _titulo.Saldo - principal;
        // This is tested first because an overpayment also gives a negative restante and would
        // otherwise read as fully settled.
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
    public int Cancelados { get; private set; }

    public static int Abrir(TituloLinha t)
    {
        var janela = new FinanceiroCancelarWindow(t);
        // Returns 0 when the dialog is closed without saving. Otherwise it returns the count
        // reported by the service, which may cover more than this title when the checkbox is
        // ticked.
        return janela.Mostrar() ? janela.Cancelados : 0;
    }

    protected override async Task SalvarAsync()
    {
        var motivo = _motivo.Text;
        if (string.IsNullOrWhiteSpace(motivo))
            throw new RegraNegocioException("Informe o motivo do cancelamento.");
        // IsChecked is a nullable bool. Only an explicit true counts, so an indeterminate state is
        // treated as unchecked.
        var demais = _demais.IsChecked == true;
        var id = _t.Id;
        var usuario = Sessao.UsuarioId;
        Cancelados = await Task.Run(() => new FinanceiroServico().Cancelar(id, motivo, usuario, demais));
    }

    /// <summary>
    /// The reason is required, so focus starts there.
    /// </summary>
    private void AoCarregar(object sender, RoutedEventArgs e) => _motivo.Focus();
}

/// <summary>Cadastro de conta financeira (caixa, banco e similares).</summary>
public partial class FinanceiroContaWindow : FinanceiroJanela
{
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

    protected override async Task SalvarAsync()
    {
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
        await Task.Run(() => new FinanceiroServico().SalvarConta(dados, usuario));
    } 

    private void AoCarregar(object sender, RoutedEventArgs e) => _nome.Focus();
}
