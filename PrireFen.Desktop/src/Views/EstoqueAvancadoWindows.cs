/*
 * Two modal WPF dialogs for stock control, both built on ControleEstoqueJanelaBase. The lot-entry
 * dialog lets the operator pick a product by typed search, offers to turn on lot control for it,
 * and then passes the lot number, dates, quantity and optional cost to
 * ControleEstoqueServico.EntradaLote. Its static Abrir reports whether at least one save
 * succeeded. The depot dialog only collects a trimmed name and an active flag, returns them from
 * the static Pedir, and leaves saving to the caller. Validation failures are thrown as
 * RegraNegocioException inside the lambdas passed to Dialogo.Tentar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Entrada de lote: registra um lote do produto com número, datas e quantidade.</summary>
public sealed class ControleEstoqueLoteWindow : ControleEstoqueJanelaBase
{
    private readonly ProdutoServico _produtos = new();
    private readonly ControleEstoqueServico _servico = new();
    private readonly TextBox _busca, _numero, _quantidade, _custo, _documento, _obs;
    private readonly DatePicker _fabricacao, _validade;
    private readonly TextBlock _produtoInfo;
    private readonly CheckBox _somenteIdentificar;
    /// <summary>
    /// Stays null until Definir accepts a product, and Salvar refuses to save while it is null.
    /// </summary>
    private Produto? _produto;
    /// <summary>
    /// Set after every successful save, including "save and add another", so Abrir returns true
    /// even if the operator closes the window afterwards with Cancelar.
    /// </summary>
    private bool _salvou;

    /// <summary>Abre já apontado para um produto (ou vazio para o operador escolher).</summary>
    public static bool Abrir(int? produtoId = null)
    {
        var janela = new ControleEstoqueLoteWindow(produtoId);
        janela.ShowDialog();
        // Read only after ShowDialog returns, that is, once the window has closed.
        return janela._salvou;
    }

    private ControleEstoqueLoteWindow(int? produtoId)
        : base("Entrada de lote", "A quantidade entra no estoque do produto e fica registrada no lote, com a validade, para o controle de validade (vence primeiro, sai primeiro).", 560)
    {
        _busca = Campo("PRODUTO (CÓDIGO, CÓDIGO DE BARRAS OU NOME + ENTER)", new TextBox(), null, 4);
        // Marking Enter as handled stops the key event from travelling further through the
        // routed-event chain once the search has run.
        _busca.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Buscar(); }
        };
        _produtoInfo = new TextBlock
        {
            Text = "Nenhum produto escolhido.", Foreground = (Brush)FindResource("TextoSuave"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12), FontSize = 13,
        };
        Corpo.Children.Add(_produtoInfo);

        var (esq, dir) = Linha();
        _numero = Campo("NÚMERO DO LOTE *", new TextBox { MaxLength = 40, CharacterCasing = CharacterCasing.Upper }, esq);
        _quantidade = Campo("QUANTIDADE *", CampoQtd(), dir);

        var (esq2, dir2) = Linha();
        _fabricacao = Campo("FABRICAÇÃO", new DatePicker(), esq2);
        _validade = Campo("VALIDADE", new DatePicker(), dir2);

        var (esq3, dir3) = Linha();
        _custo = Campo("CUSTO UNITÁRIO (OPCIONAL)", new TextBox { Style = (Style)FindResource("CampoNumero") }, esq3);
        _documento = Campo("DOCUMENTO / NF", new TextBox { MaxLength = 60 }, dir3);
        _obs = Campo("OBSERVAÇÃO", new TextBox { MaxLength = 400 });

        _somenteIdentificar = new CheckBox
        {
            Content = "Só identificar em lote um saldo que já está no estoque (não dá entrada)",
            Margin = new Thickness(0, 0, 0, 6),
        };
        Corpo.Children.Add(_somenteIdentificar);
        Corpo.Children.Add(new TextBlock
        {
            Text = "Use a opção acima ao começar a controlar lotes de um produto que já tem saldo. Com custo informado, o custo médio é recalculado.",
            Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, Margin = new Thickness(0, 0, 0, 6),
        });
        Botao("Cancelar", Close, cancelar: true);
        Botao("Salvar e lançar outro", () => Salvar(true));
        Botao("Salvar", () => Salvar(false), padrao: true);
        InputBindings.Add(new KeyBinding(new RelayAcao(() => Salvar(false)), Key.Enter, ModifierKeys.Control));

        if (produtoId.HasValue)
        {
            // Definir can still decline the product, for example if the operator refuses to enable
            // lot control. In that case _produto stays null even though focus moves to the lot
            // number.
            Definir(_produtos.Obter(produtoId.Value));
            Loaded += (_, _) => _numero.Focus();
        }
        else
        {
            Loaded += (_, _) => _busca.Focus();
        }
    }

    private void Buscar()
    {
        var achado = LerProduto(_busca.Text);
        if (achado != null) { Definir(achado); _numero.Focus(); }
    }

    private void Definir(Produto? p)
    {
        // A failed lookup is ignored, so any previously chosen product and its info text stay in
        // place.
        if (p == null) return;
        if (!p.ControlaLote)
        {
            // If the operator declines here, or the service call inside Tentar fails, the method
            // returns before selecting the product.
            if (!Dialogo.Confirmar($"O produto \"{p.Nome}\" não controla lote e validade.\n\nAtivar o controle de lote para ele agora?")) return;
            if (!Dialogo.Tentar(() => _servico.DefinirControleLote(p.Id, true, Sessao.UsuarioId, "Desktop"))) return;
            // Updates the in-memory copy so it agrees with the state that was just stored.
            p.ControlaLote = true;
        }
        _produto = p;
        _busca.Text = p.Codigo + " — " + p.Nome;
        // Shows how much of the current balance is not yet assigned to any lot. This is the amount
        // the "only identify" option can label without adding stock.
        var semLote = _servico.SaldoSemLote(p.Id);
        _produtoInfo.Text = $"Saldo atual: {Numero.Qtd(p.EstoqueAtual)} {p.Unidade} · sem lote identificado: {Numero.Qtd(semLote)} {p.Unidade} · custo {Numero.Moeda(p.PrecoCusto)}";
        _produtoInfo.Foreground = (Brush)FindResource("Texto");
    }

    private void Salvar(bool continuar) => Dialogo.Tentar(() =>
    {
        if (_produto == null) throw new RegraNegocioException("Escolha o produto (digite o código e tecle Enter).");
        if (string.IsNullOrWhiteSpace(_quantidade.Text)) throw new RegraNegocioException("Informe a quantidade.");
        var qtd = Numero.Ler(_quantidade.Text, "Quantidade");
        // A blank cost becomes null. Any other text must parse, or Numero.Ler reports the field by
        // name.
        decimal? custo = string.IsNullOrWhiteSpace(_custo.Text) ? null : Numero.Ler(_custo.Text, "Custo unitário");
        DateOnly? fab = _fabricacao.SelectedDate is { } f ? DateOnly.FromDateTime(f) : null;
        DateOnly? val = _validade.SelectedDate is { } v ? DateOnly.FromDateTime(v) : null;
        // Returning from the lambda cancels the save quietly: nothing is stored and the form keeps
        // its values.
        if (val == null && !Dialogo.Confirmar("Lote sem data de validade. Ele será o último a sair. Continuar?")) return;
        bool somenteId = _somenteIdentificar.IsChecked == true;
        // The finally block below restores the cursor even when EntradaLote throws.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // In identify-only mode the typed cost is dropped and null is sent. This matches the
            // on-screen note that only an informed cost on a real entry recalculates the average
            // cost.
            _servico.EntradaLote(_produto.Id, _numero.Text, fab, val, qtd, somenteId ? null : custo,
                _documento.Text, _obs.Text, Sessao.UsuarioId, "Desktop", somenteId);
        }
        finally { Mouse.OverrideCursor = null; }
        _salvou = true;
        if (!continuar) { Close(); return; }
        // Reloads the product so the info line shows the balance after this lot.
        Definir(_produtos.Obter(_produto.Id));
        // The document number and the identify-only checkbox are deliberately left unchanged, so
        // several lots from the same invoice can be entered in a row.
        _numero.Text = _quantidade.Text = _custo.Text = _obs.Text = "";
        _validade.SelectedDate = _fabricacao.SelectedDate = null;
        _numero.Focus();
    });
}

/// <summary>Cadastro de um depósito (local de estoque).</summary>
public sealed class ControleEstoqueDepositoWindow : ControleEstoqueJanelaBase
{
    private readonly TextBox _nome;
    private readonly CheckBox _ativo;
    /// <summary>
    /// Stays null unless Confirmar succeeds, so closing the window or pressing Cancelar makes Pedir
    /// return null.
    /// </summary>
    private (string Nome, bool Ativo)? _resultado;

    /// <summary>Mostra a janela; retorna o nome/ativo informados, ou null se cancelada.</summary>
    public static (string Nome, bool Ativo)? Pedir(string titulo, string nome = "", bool ativo = true, bool padrao = false)
    {
        var janela = new ControleEstoqueDepositoWindow(titulo, nome, ativo, padrao);
        janela.ShowDialog();
        return janela._resultado;
    }

    private ControleEstoqueDepositoWindow(string titulo, string nome, bool ativo, bool padrao)
        : base(titulo, padrao
            ? "Este é o depósito padrão: vendas, devoluções, perdas, entradas e inventário acontecem nele. Pode ser renomeado, mas não inativado."
            : "Local de estoque (ex.: depósito dos fundos, câmara fria, filial). A mercadoria entra e sai dele por transferência.", 460)
    {
        _nome = Campo("NOME *", new TextBox { MaxLength = 60, Text = nome });
        // For the default depot the checkbox is disabled, so its active state cannot be changed in
        // this dialog.
        _ativo = new CheckBox
        {
            Content = "Ativo (aparece na transferência)", IsChecked = ativo,
            IsEnabled = !padrao, Margin = new Thickness(0, 0, 0, 6),
        };
        Corpo.Children.Add(_ativo);
        Botao("Cancelar", Close, cancelar: true);
        Botao("Salvar", Confirmar, true, true);
        Loaded += (_, _) => { _nome.Focus(); _nome.SelectAll(); };
    }

    private void Confirmar() => Dialogo.Tentar(() =>
    {
        if (string.IsNullOrWhiteSpace(_nome.Text)) throw new RegraNegocioException("Informe o nome do depósito.");
        // The name is trimmed before it is returned. An indeterminate checkbox (null IsChecked)
        // counts as inactive.
        _resultado = (_nome.Text.Trim(), _ativo.IsChecked == true);
        Close();
    });
}
