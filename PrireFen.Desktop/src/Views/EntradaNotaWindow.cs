/*
 * A modal WPF dialog that records the receipt of goods for one invoice with many products.
 * Products found through the search box are added to an observable list, or merged into an
 * existing line with the same product id. That list is bound to an editable grid, and each change
 * re-runs Atualizar to refresh the invoice total. The LOTE and VALIDADE columns appear only while
 * some line's product controls lots. When the user can manage and the "financeiro" module is
 * active, a panel can split a payable amount into installments, with a live preview built from the
 * same LerContas reading that Confirmar uses. Confirmar validates the lines, asks for confirmation
 * and posts through either the stock service or the finance service, and Abrir returns whether
 * posting completed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Entrada por nota fiscal: vários produtos, uma nota — conferência ágil para quem recebe a mercadoria.</summary>
public class EntradaNotaWindow : Window
{
    /// <summary>
    /// Single source of the invoice lines: the grid binds to it, its CollectionChanged handler
    /// toggles the lot columns, and TotalNota sums it.
    /// </summary>
    private readonly ObservableCollection<Linha> _linhas = new();
    private readonly ComboBox _fornecedor;
    private readonly TextBox _nota;
    private readonly TextBox _busca;
    private readonly TextBlock _total;
    /// <summary>
    /// Holds the LOTE and VALIDADE columns so their visibility can be switched together; the
    /// constructor replaces this list with the two columns it builds.
    /// </summary>
    private readonly List<DataGridColumn> _colunasLote = new();
    /// <summary>
    /// Set only after a post returns without exception in Confirmar; cancelling or closing the
    /// window leaves it false.
    /// </summary>
    private bool _salvou;

    /// <summary>
    /// Shows the dialog modally over the main window and returns true only when Confirmar posted
    /// the entry and closed it.
    /// </summary>
    public static bool Abrir()
    {
        var janela = new EntradaNotaWindow { Owner = Application.Current.MainWindow };
        janela.ShowDialog();
        return janela._salvou;
    }

    /// <summary>
    /// One grid row; it raises change notifications so that edits to quantity or cost refresh the
    /// computed TOTAL cell.
    /// </summary>
    public class Linha : INotifyPropertyChanged
    {
        public required Produto Produto { get; init; }
        /// <summary>
        /// New lines start at quantity 1 unless the search sets another quantity.
        /// </summary>
        private decimal _qtd = 1;
        private decimal? _custo;

        /// <summary>
        /// Total is notified as well because it is computed and has no setter of its own to raise
        /// the change; without this the TOTAL column would stay stale.
        /// </summary>
        public decimal Quantidade { get => _qtd; set { _qtd = value; Mudou(nameof(Quantidade)); Mudou(nameof(Total)); } }
        public decimal? Custo { get => _custo; set { _custo = value; Mudou(nameof(Custo)); Mudou(nameof(Total)); } }
        /// <summary>
        /// A missing cost counts as zero, so 3 units with no cost give 0.00 and 3 units at 2.50
        /// give 7.50.
        /// </summary>
        public decimal Total => Quantidade * (Custo ?? 0m);
        private string? _lote;
        /// <summary>
        /// Blank input becomes null, and anything else is trimmed and upper-cased, so " ab12 " is
        /// stored as "AB12"; Confirmar relies on null to detect a missing lot.
        /// </summary>
        public string? Lote { get => _lote; set { _lote = string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant(); Mudou(nameof(Lote)); } }
        private string? _validade;
        /// <summary>
        /// Kept as trimmed text with blank as null; it is parsed into a date only in Confirmar.
        /// </summary>
        public string? Validade { get => _validade; set { _validade = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); Mudou(nameof(Validade)); } }
        /// <summary>
        /// Taken from the product, so it is fixed for the line; the cell-style trigger and the
        /// lot-column visibility both read it.
        /// </summary>
        public bool ControlaLote => Produto.ControlaLote;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Mudou([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    }

    /// <summary>
    /// Private, so only Abrir creates the window; controls are built first because the layout code
    /// and the finance panel reference them.
    /// </summary>
    private EntradaNotaWindow()
    {
        _fornecedor = new() { DisplayMemberPath = nameof(Fornecedor.Nome) };
        _nota = new() { MaxLength = 60 };
        _busca = new();
        _total = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // The finance controls are created in every case; only MontarContas, which runs when
        // _financeiro is true, puts them in the layout.
        _gerarContas = new() { Content = "Gerar contas a pagar ao fornecedor (financeiro)", FontWeight = FontWeights.SemiBold, Margin = new(0) };
        _painelContas = new() { Margin = new(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        _valorContas = new() { TextAlignment = TextAlignment.Right };
        _parcelas = new() { Text = "1", MaxLength = 3, TextAlignment = TextAlignment.Right };
        // The first due date defaults to 30 days after today.
        _vencimento = new() { SelectedDate = DateTime.Today.AddDays(30) };
        // Index 0 means "every N days"; LerContas and the visibility of the INTERVALO field both
        // test SelectedIndex == 0.
        _periodicidade = new() { ItemsSource = new[] { "A cada N dias", "Mensal (mesmo dia)" }, SelectedIndex = 0 };
        _dias = new() { Text = "30", MaxLength = 4, TextAlignment = TextAlignment.Right };
        _plano = new() { MaxDropDownHeight = 360 };
        _centro = new() { DisplayMemberPath = "Nome", MaxDropDownHeight = 360 };
        _previa = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };

        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = "Entrada por nota fiscal";
        // Computed before Height and before the layout is built, since both depend on whether the
        // finance panel exists.
        _financeiro = Sessao.PodeGerenciar && Modulos.Ativo("financeiro");
        Width = 920;
        Height = _financeiro ? 720 : 640;
        MinWidth = 720;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var fornecedores = new FornecedorServico().Listar(incluirInativos: true);
        // Sentinel entry with Id 0 at the top; Confirmar turns any selection with Id 0 into "no
        // supplier" (null). Inactive suppliers are listed too.
        fornecedores.Insert(0, new Fornecedor { Id = 0, Nome = "(sem fornecedor)" });
        _fornecedor.ItemsSource = fornecedores;
        _fornecedor.SelectedIndex = 0;

        _busca.KeyDown += Busca_KeyDown;

        var grade = new DataGrid
        {
            ItemsSource = _linhas,
            IsReadOnly = false,
            CanUserAddRows = false,
            RowHeight = 38,
            Columns =
            {
                new DataGridTextColumn { Header = "PRODUTO", Binding = new Binding("Produto.Nome"), IsReadOnly = true, Width = new(1, DataGridLengthUnitType.Star) },
                new DataGridTextColumn { Header = "QTD", Width = 95, Binding = new Binding("Quantidade") { StringFormat = "0.###" } },
                new DataGridTextColumn { Header = "CUSTO UN. (R\u2060$)", Width = 120, Binding = new Binding("Custo") { StringFormat = "N2", TargetNullValue = "" } },
                new DataGridTextColumn { Header = "TOTAL", Binding = new Binding("Total") { StringFormat = "N2" }, IsReadOnly = true, Width = 130 },
            },
        };
        // Lote/validade: colunas ocultas enquanto nenhum item da nota controla lote; a célula
        // fica desabilitada quando o próprio produto não controla lote.
        var estiloCelula = new Style(typeof(DataGridCell), (Style)TryFindResource(typeof(DataGridCell))!);
        // Cells in rows whose product does not control lots are disabled and shaded with the
        // "Fundo" brush.
        var gatilho = new DataTrigger
        {
            Binding = new Binding("ControlaLote"),
            Value = false,
        };
        gatilho.Setters.Add(new Setter(IsEnabledProperty, false));
        gatilho.Setters.Add(new Setter(Control.BackgroundProperty, FindResource("Fundo")));
        estiloCelula.Triggers.Add(gatilho);
        _colunasLote = new()
        {
            new DataGridTextColumn { Header = "LOTE", Width = 110, Binding = new Binding("Lote") { TargetNullValue = "" }, CellStyle = estiloCelula },
            new DataGridTextColumn { Header = "VALIDADE", Width = 100, Binding = new Binding("Validade") { TargetNullValue = "" }, CellStyle = estiloCelula },
        };
        // Both columns start collapsed because the list is empty.
        foreach (var coluna in _colunasLote)
        {
            coluna.Visibility = Visibility.Collapsed;
            grade.Columns.Add(coluna);
        }
        // Re-evaluated on each add or remove; quantity edits do not need it because ControlaLote
        // is fixed per product, so only list membership matters.
        _linhas.CollectionChanged += (_, _) =>
        {
            // Oculto enquanto nenhum item da nota controla lote.
            var visivel = _linhas.Any(l => l.ControlaLote) ? Visibility.Visible : Visibility.Collapsed;
            foreach (var coluna in _colunasLote) coluna.Visibility = visivel;
        };
        grade.PreviewKeyDown += (_, e) =>
        {
            // Delete removes the selected line only when the key did not come from a cell's
            // editing TextBox, so Delete still erases characters while editing.
            if (e.Key == Key.Delete && grade.SelectedItem is Linha linha && e.OriginalSource is not TextBox)
            {
                _linhas.Remove(linha);
                e.Handled = true;
                // Needed because the CollectionChanged handler only handles columns, not the
                // total.
                Atualizar();
            }
        };
        // CellEditEnding fires before the edited value reaches the bound Linha; deferring
        // Atualizar through the dispatcher lets the total read the committed value.
        grade.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(Atualizar);

        // conteúdo: nota, busca e itens; a barra "Dar entrada" fica fora da rolagem.
        var cabecalho = new Grid { Margin = new(0, 0, 0, 12) };
        // The supplier field takes two thirds of the width and the invoice number one third, with
        // a 12-pixel gap column between them.
        cabecalho.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        cabecalho.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        cabecalho.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        cabecalho.Children.Add(Campo("FORNECEDOR", _fornecedor));
        var campoNota = Campo("Nº DA NOTA FISCAL", _nota);
        Grid.SetColumn(campoNota, 2);
        cabecalho.Children.Add(campoNota);

        var miolo = new DockPanel { Margin = new(12, 16, 12, 8) };
        DockPanel.SetDock(cabecalho, Dock.Top);
        miolo.Children.Add(cabecalho);
        var pesquisa = Campo("PRODUTO — código de barras, código ou nome + Enter (use 12*código para quantidade)", _busca);
        pesquisa.Margin = new(0, 0, 0, 12);
        DockPanel.SetDock(pesquisa, Dock.Top);
        miolo.Children.Add(pesquisa);
        // Gerar contas a pagar — só com financeiro ativo e permissão de gerenciar.
        if (_financeiro)
        {
            // Bottom-docked children stack upward in the order they are added, so the finance
            // block sits at the very bottom with the hint text above it.
            var bloco = MontarContas();
            DockPanel.SetDock(bloco, Dock.Bottom);
            miolo.Children.Add(bloco);
        }
        var dica = new TextBlock { Text = "Edite quantidade e custo direto na tabela. Del remove o item. Informando o custo, o sistema atualiza o custo médio. Produto que controla lote: preencha LOTE e VALIDADE (dd/mm/aaaa) da embalagem.", Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
        DockPanel.SetDock(dica, Dock.Bottom);
        miolo.Children.Add(dica);
        // Added last, so the DockPanel gives the grid all the space left over.
        miolo.Children.Add(new Border { Style = (Style)FindResource("CartaoBorda"), Padding = new(0), Child = grade });

        var dar = new Button { Content = "Dar entrada", Style = (Style)FindResource("BotaoPrimario"), MinWidth = 150 };
        dar.Click += (_, _) => Confirmar();
        // IsCancel lets Esc close the dialog without posting, leaving _salvou false.
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Margin = new(0, 0, 8, 0) };
        var acoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelar, dar } };
        // Rodapé: total à esquerda, ações à direita.
        var barra = new DockPanel();
        // The actions are docked right before _total is added, so the total fills the remaining
        // space on the left.
        DockPanel.SetDock(acoes, Dock.Right);
        barra.Children.Add(acoes);
        barra.Children.Add(_total);
        var bordaBarra = new Border
        {
            Background = (Brush)FindResource("Fundo"),
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new(0, 1, 0, 0),
            Padding = new(24, 12, 24, 12),
            Child = barra,
        };

        var content = new Border { Child = miolo };
        // A altura mínima do conteúdo cresce quando o painel de contas aparece.
        void Contas(bool contas) => Responsivo.SetAlturaMinima(content, contas ? 660 : _financeiro ? 450 : 400);
        // Sets the initial minimum height: 660 while the payables panel is open, 450 when finance
        // is available but the panel is closed, and 400 without finance.
        Contas(false);
        // These handlers run in addition to the ones MontarContas attaches to the same events.
        _gerarContas.Checked += (_, _) => Contas(true);
        _gerarContas.Unchecked += (_, _) => Contas(false);
        var layout = new DockPanel();
        DockPanel.SetDock(bordaBarra, Dock.Bottom);
        layout.Children.Add(bordaBarra);
        // Only the content scrolls; the footer with the total and the buttons is docked outside
        // the scrolling area, so it stays visible.
        layout.Children.Add(new RolagemPagina { Content = content, Margin = default });
        Content = layout;

        // The first call shows "0 item(ns)" and clears the payable value field.
        Atualizar();
        Loaded += (_, _) => _nota.Focus();
    }

    /// <summary>
    /// Stacks a caption using the "Rotulo" style above the given control.
    /// </summary>
    private StackPanel Campo(string rotulo, Control controle)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("Rotulo") });
        p.Children.Add(controle);
        return p;
    }

    // ===================== financeiro: gerar contas a pagar =====================

    private readonly bool _financeiro;
    private readonly CheckBox _gerarContas;
    private readonly StackPanel _painelContas;
    private readonly TextBox _valorContas;
    private readonly TextBox _parcelas;
    private readonly DatePicker _vencimento;
    private readonly ComboBox _periodicidade;
    private readonly TextBox _dias;
    private readonly ComboBox _plano;
    private readonly ComboBox _centro;
    private readonly TextBlock _previa;
    /// <summary>
    /// Becomes true once the user changes the payable value; after that Atualizar stops overwriting
    /// it with the invoice total.
    /// </summary>
    private bool _valorEditado;
    /// <summary>
    /// Raised around programmatic writes so that the TextChanged handler does not mistake the
    /// mirroring for a user edit.
    /// </summary>
    private bool _ajustandoValor;

    /// <summary>
    /// Rounded to two decimals and shared by the footer label, the payable mirror and both
    /// divergence checks.
    /// </summary>
    private decimal TotalNota => Math.Round(_linhas.Sum(l => l.Total), 2);

    /// <summary>
    /// Called after each change to the lines: it refreshes the footer text, mirrors the total into
    /// the payable field while that field is untouched, and redraws the preview.
    /// </summary>
    private void Atualizar()
    {
        _total.Text = $"{_linhas.Count} item(ns) · Total da nota: {TotalNota:C2}";
        if (_financeiro && !_valorEditado)
        {
            // Espelha o total enquanto o usuário não mexeu no campo.
            _ajustandoValor = true;
            // A zero total leaves the field empty; otherwise the value is written with the "N2"
            // format of the current culture.
            _valorContas.Text = TotalNota > 0 ? TotalNota.ToString("N2") : "";
            _ajustandoValor = false;
        }
        // The preview also depends on the total because it warns when the payable value differs
        // from it.
        if (_financeiro) AtualizarPrevia();
    }

    private Border MontarContas()
    {
        // Planos de despesa e centros para classificar o título.
        try
        {
            // Default plans and centers are ensured before they are listed.
            FinanceiroServico.GarantirPadroes();
            var servico = new FinanceiroServico();
            var planos = servico.ListarPlanos(false).Where(p => p.Natureza == NaturezaConta.Despesa).ToList();
            // Among expense plans, the one with code "3.1.01" is preselected if it exists;
            // otherwise the sentinel is selected.
            var planoPadrao = planos.FirstOrDefault(p => p.Codigo == "3.1.01");
            // The SemPlano sentinel comes first so that "no classification" can be chosen;
            // LerContas maps any selection that is not a PlanoConta to a null id.
            _plano.ItemsSource = new List<object> { new SemPlano() }.Concat(planos).ToList();
            _plano.SelectedItem = planoPadrao ?? ((List<object>)_plano.ItemsSource)[0];
            var centros = servico.ListarCentros(false);
            _centro.ItemsSource = new List<object> { new SemCentro() }.Concat(centros).ToList();
            // With exactly one cost center it is preselected; with zero or several, the "(nenhum)"
            // sentinel is selected.
            _centro.SelectedItem = centros.Count == 1 ? centros[0] : ((List<object>)_centro.ItemsSource)[0];
        }
        catch (Exception erro)
        {
            // If loading fails, the checkbox is disabled and shows the error message; Confirmar
            // checks IsEnabled, so posting then takes the stock-only path.
            _gerarContas.IsEnabled = false;
            _gerarContas.Content = "Gerar contas a pagar (indisponível: " + erro.Message + ")";
        }

        var diasCampo = Campo("INTERVALO (DIAS)", _dias);
        _gerarContas.Checked += (_, _) => { _painelContas.Visibility = Visibility.Visible; AtualizarPrevia(); };
        _gerarContas.Unchecked += (_, _) => _painelContas.Visibility = Visibility.Collapsed;
        // The write at the mirroring step also raises TextChanged, but _ajustandoValor filters it
        // out, so only real typing sets _valorEditado.
        _valorContas.TextChanged += (_, _) => { if (!_ajustandoValor) _valorEditado = true; AtualizarPrevia(); };
        _parcelas.TextChanged += (_, _) => AtualizarPrevia();
        _dias.TextChanged += (_, _) => AtualizarPrevia();
        _vencimento.SelectedDateChanged += (_, _) => AtualizarPrevia();
        _periodicidade.SelectionChanged += (_, _) =>
        {
            // The days field is shown only for the "A cada N dias" option.
            diasCampo.Visibility = _periodicidade.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            AtualizarPrevia();
        };

        var linha1 = Colunas(
            Campo("VALOR A PAGAR (R\u2060$)", _valorContas), Campo("Nº DE PARCELAS", _parcelas),
            Campo("1º VENCIMENTO", _vencimento), Campo("PERIODICIDADE", _periodicidade), diasCampo);
        var linha2 = Colunas(Campo("PLANO DE CONTAS", _plano), Campo("CENTRO DE CUSTO", _centro));
        linha2.Margin = new(0, 10, 0, 0);

        _painelContas.Children.Add(linha1);
        _painelContas.Children.Add(linha2);
        _painelContas.Children.Add(_previa);

        return new Border
        {
            Background = (Brush)FindResource("Fundo"),
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new(1),
            CornerRadius = new(10),
            Padding = new(14, 10, 14, 12),
            Margin = new(0, 10, 0, 0),
            Child = new StackPanel { Children = { _gerarContas, _painelContas } },
        };
    }

    /// <summary>
    /// Lays items out in equal star columns separated by 10-pixel gap columns, with item i placed
    /// in column 2i; five items give nine columns and use columns 0, 2, 4, 6 and 8.
    /// </summary>
    private static Grid Colunas(params FrameworkElement[] itens)
    {
        var grade = new Grid();
        for (var i = 0; i < itens.Length; i++)
        {
            if (i > 0) grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new(10) });
            grade.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(itens[i], i * 2);
            grade.Children.Add(itens[i]);
        }
        return grade;
    }

    /// <summary>
    /// Checks the fields in order and throws RegraNegocioException with the first problem it finds;
    /// both the live preview and Confirmar read the payable settings through it.
    /// </summary>
    private ContasDaNota LerContas()
    {
        if (!Numero.TentarLer(_valorContas.Text, out var valor) || valor <= 0)
            throw new RegraNegocioException("Informe o valor a pagar ao fornecedor.");
        if (!int.TryParse(_parcelas.Text, out var parcelas) || parcelas < 1)
            throw new RegraNegocioException("Informe o número de parcelas (1 ou mais).");
        if (_vencimento.SelectedDate is not { } venc)
            throw new RegraNegocioException("Informe o 1º vencimento.");
        // For the monthly option the parse below is skipped, so the interval stays 0 and that 0 is
        // passed as IntervaloDias.
        var dias = 0;
        if (_periodicidade.SelectedIndex == 0 && (!int.TryParse(_dias.Text, out dias) || dias <= 0))
            throw new RegraNegocioException("Informe o intervalo entre as parcelas em dias (ex.: 30).");
        return new ContasDaNota
        {
            ValorTotal = valor, Parcelas = parcelas, PrimeiroVencimento = DateOnly.FromDateTime(venc),
            IntervaloDias = dias,
            PlanoContaId = _plano.SelectedItem is PlanoConta pc ? pc.Id : null,
            CentroCustoId = _centro.SelectedItem is CentroCusto cc ? cc.Id : null,
        };
    }

    /// <summary>Mostra as datas calculadas antes de confirmar a entrada (o usuário vê o efeito).</summary>
    private void AtualizarPrevia()
    {
        // Nothing is shown while the option is unchecked; the Checked handler calls this method
        // again.
        if (_gerarContas.IsChecked != true) return;
        try
        {
            var p = LerContas();
            var parcelas = FinanceiroServico.CalcularParcelas(p.ValorTotal, p.Parcelas, p.PrimeiroVencimento, p.IntervaloDias);
            // At most six installments are listed; ten installments show the first six followed by
            // "… (+4)".
            var texto = string.Join(" · ", parcelas.Take(6).Select(x => $"{x.Numero}ª {x.Vencimento:dd/MM/yy} {x.Valor:C2}"));
            if (parcelas.Count > 6) texto += $" · … (+{parcelas.Count - 6})";
            // The warning appears only when the invoice has a positive total and the payable value
            // differs from it.
            var divergencia = TotalNota > 0 && p.ValorTotal != TotalNota ? $"  ⚠ diferente do total da nota ({TotalNota:C2})" : "";
            _previa.Text = texto + divergencia;
            _previa.Foreground = (Brush)FindResource(divergencia.Length > 0 ? "Alerta" : "TextoSuave");
        }
        catch (RegraNegocioException erro)
        {
            // Validation messages replace the preview and are shown in the "Perigo" colour.
            _previa.Text = erro.Message;
            _previa.Foreground = (Brush)FindResource("Perigo");
        }
    }

    // O campo aceita código de barras, código ou nome; o prefixo "qtd*código" informa a quantidade.
    private void Busca_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter with non-blank text triggers a search; Handled stops Enter from going on to
        // other handlers.
        if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(_busca.Text)) return;
        e.Handled = true;
        var texto = _busca.Text.Trim();
        var qtd = 1m;
        // Prefixo "qtd*": só vale quando o que vem antes do "*" é número positivo.
        var asterisco = texto.IndexOf('*');
        // The prefix counts only if text precedes the asterisk and parses as a positive number:
        // "12*789" gives quantity 12 and searches "789", while "abc*789" is searched whole with
        // quantity 1.
        if (asterisco > 0 && Numero.TentarLer(texto[..asterisco], out var quantidade) && quantidade > 0)
        {
            qtd = quantidade;
            texto = texto[(asterisco + 1)..].Trim();
        }
        Dialogo.Tentar(() =>
        {
            var localizacao = LocalizadorProduto.Localizar(texto, UsoLeitura.Estoque, limite: 50);
            // No match throws, a single match is used directly, and several matches open a
            // chooser, which can return null when nothing is chosen.
            Produto? p = localizacao.Lista.Count switch
            {
                0 => throw new RegraNegocioException($"Nenhum produto encontrado para \"{texto}\". Cadastre-o primeiro em Produtos."),
                1 => localizacao.Lista[0],
                _ => SelecionarProdutoWindow.Escolher(localizacao.Lista.ToList()),
            };
            if (p == null) return;
            // For package and scale readings, the typed quantity is multiplied by the quantity
            // carried by the reading and rounded to three decimals; a prefix of 2 with a reading
            // quantity of 12 gives 24.
            if (localizacao.Leitura.Tipo is TipoLeitura.Embalagem or TipoLeitura.BalancaPeso or TipoLeitura.BalancaPreco)
                qtd = Math.Round(qtd * localizacao.Leitura.Quantidade, 3);
            // A product already in the list gets the quantity added to its existing line, and that
            // line's cost is kept.
            var existente = _linhas.FirstOrDefault(l => l.Produto.Id == p.Id);
            if (existente != null) existente.Quantidade += qtd;
            else _linhas.Add(new Linha { Produto = p, Quantidade = qtd, Custo = p.PrecoCusto > 0 ? p.PrecoCusto : null });
            // The box is cleared only after success, so a failed search keeps the typed text.
            _busca.Clear();
            Atualizar();
        });
    }

    /// <summary>
    /// Runs through Dialogo.Tentar; a RegraNegocioException thrown inside stops the post before
    /// anything is written.
    /// </summary>
    private void Confirmar() => Dialogo.Tentar(() =>
    {
        if (_linhas.Count == 0) throw new RegraNegocioException("Adicione os produtos da nota.");
        // Zero or negative quantities are rejected; a null cost is allowed.
        if (_linhas.Any(l => l.Quantidade <= 0)) throw new RegraNegocioException("Há item com quantidade inválida.");
        // The Id-0 sentinel, or no selection at all, is posted as a null supplier.
        Fornecedor? fornecedor = _fornecedor.SelectedItem is Fornecedor f && f.Id > 0 ? f : null;
        // Validade, quando informada, tem que ser data válida (dd/mm/aaaa).
        var itens = new List<ItemEntradaNota>();
        var semLoteComControle = new List<string>();
        foreach (var l in _linhas)
        {
            if (!l.ControlaLote)   // produto sem controle de lote: sem lote nem validade
            {
                // For products without lot control, lot and expiry are never sent.
                itens.Add(new ItemEntradaNota(l.Produto.Id, l.Quantidade, l.Custo, null));
                continue;
            }
            DateOnly? validade = null;
            if (l.Validade != null)
            {
                // Accepts four day/month/year patterns with two- or four-digit years, parsed with
                // the pt-BR culture; anything else aborts the post.
                if (!DateOnly.TryParseExact(l.Validade, ["dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy"],
                        System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var dtv))
                    throw new RegraNegocioException($"Validade inválida em \"{l.Produto.Nome}\": use dd/mm/aaaa.");
                validade = dtv;
            }
            // controla lote com lote em branco: o sistema oferece entrada sem lote
            // (confirmável, nunca silenciosa) em vez de travar o recebimento da nota.
            if (l.Lote == null)
            {
                // An expiry date without a lot is rejected, not dropped.
                if (validade != null)
                    throw new RegraNegocioException($"Informe o lote de \"{l.Produto.Nome}\" junto com a validade.");
                // The line is still posted without a lot, but it is listed so the user must
                // confirm before posting.
                semLoteComControle.Add($"{Numero.Qtd(l.Quantidade)} {l.Produto.Unidade} de {l.Produto.Nome}");
            }
            itens.Add(new ItemEntradaNota(l.Produto.Id, l.Quantidade, l.Custo, l.Lote, validade));
        }
        // Declining returns without posting, and the dialog stays open with its lines.
        if (semLoteComControle.Count > 0 && !Dialogo.Confirmar(
            "Estes itens controlam lote e estão sem o número do lote:\n\n• " + string.Join("\n• ", semLoteComControle)
            + "\n\nEssas unidades ficarão sem lote (fora do controle de validade). Continuar mesmo assim?")) return;

        // Com contas: entrada e títulos a pagar lançados juntos.
        if (_financeiro && _gerarContas.IsEnabled && _gerarContas.IsChecked == true)
        {
            // Read again at confirmation time, so invalid payable fields abort the post even if
            // the preview was not visible.
            var contas = LerContas();
            // The validated installment list supplies the count and the first due date shown in
            // the confirmation text.
            var previa = new FinanceiroServico().Validar(
                FinanceiroServico.TituloDaNota(fornecedor?.Id, fornecedor?.Nome, _nota.Text, contas));
            var divergencia = TotalNota > 0 && contas.ValorTotal != TotalNota
                ? $"\n\nAtenção: o valor a pagar é diferente do total da nota ({TotalNota:C2})." : "";
            if (!Dialogo.Confirmar($"Dar entrada de {_linhas.Count} item(ns), total {TotalNota:C2}, e lançar contas a pagar de {contas.ValorTotal:C2} " +
                $"em {previa.Count}x (1º vencimento {previa[0].Vencimento:dd/MM/yyyy})?{divergencia}")) return;
            // A single call records both the stock entry and the payables; the returned titles
            // give the count shown to the user.
            var titulos = new FinanceiroServico().EntradaNotaComContas(fornecedor?.Id, _nota.Text, itens, contas, Sessao.UsuarioId);
            Dialogo.Info($"Entrada registrada e {titulos.Count} conta(s) a pagar lançada(s) no Financeiro.");
        }
        else
        {
            if (!Dialogo.Confirmar($"Dar entrada de {_linhas.Count} item(ns), total {TotalNota:C2}?")) return;
            // Stock-only path, also used when the payables option is unchecked or disabled.
            new EstoqueServico().EntradaNota(fornecedor?.Id, _nota.Text, itens, Sessao.UsuarioId);
        }
        _salvou = true;
        // Reached only when posting returned normally, so Abrir sees true.
        Close();
    });

    /// <summary>
    /// Overrides ToString because the plan combo has no DisplayMemberPath.
    /// </summary>
    private sealed record SemPlano { public override string ToString() => "(sem classificação)"; }
    /// <summary>
    /// Exposes Nome because the center combo displays the "Nome" member.
    /// </summary>
    private sealed record SemCentro { public string Nome => "(nenhum)"; }
}
