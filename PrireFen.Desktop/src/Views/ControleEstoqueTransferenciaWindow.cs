/*
 * A modal dialog that moves a quantity of one product from one warehouse to another through
 * TransferenciaServico.Transferir. The product comes either from the id passed to Abrir or from
 * the search box on Enter; Definir then loads the per-warehouse balances and fills both combo
 * boxes. AtualizarPrevia rebuilds the preview text whenever the origin, the destination or the
 * quantity changes. Salvar validates the form inside Dialogo.Tentar, calls the service, and then
 * either closes or resets the form for the next transfer.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;


namespace PrireFen.Desktop.Views;

/// <summary>
/// Transferência entre depósitos: a quantidade sai de um depósito e entra em outro.
/// O total e o custo do produto não mudam (dois movimentos ligados pelo mesmo TRF +
/// registro na auditoria).
/// </summary>
public sealed class ControleEstoqueTransferenciaWindow : ControleEstoqueJanelaBase
{
    private readonly ProdutoServico _produtos = new();
    private readonly TransferenciaServico _servico = new();

    private readonly TextBox _busca, _quantidade, _obs;
    private readonly TextBlock _produtoInfo, _previa;
    private readonly ComboBox _origem, _destino;
    /// <summary>
    /// Origin id supplied by the caller; Definir uses it only when the origin combo has no
    /// selection yet.
    /// </summary>
    private readonly int? _origemInicial;
    private Produto? _produto;
    /// <summary>
    /// Balances per warehouse for the current product; empty until Definir succeeds and cleared
    /// again after a "continue" save.
    /// </summary>
    private List<SaldoDepositoInfo> _saldos = [];
    /// <summary>
    /// Set after any successful transfer, including "continue" ones, so Abrir still reports true if
    /// the user cancels afterwards.
    /// </summary>
    private bool _salvou;

    /// <summary>
    /// ShowDialog blocks, so the result is read only after the window has closed.
    /// </summary>
    public static bool Abrir(int? produtoId = null, int? origemId = null)
    {
        var janela = new ControleEstoqueTransferenciaWindow(produtoId, origemId);
        janela.ShowDialog();
        return janela._salvou;
    }

    private ControleEstoqueTransferenciaWindow(int? produtoId, int? origemId)
        : base("Transferir entre depósitos",
            "A quantidade sai do depósito de origem e entra no de destino. O estoque total e o custo do produto não mudam; ficam dois movimentos ligados pelo mesmo documento (TRF) e o registro na auditoria.", 560)
    {
        _origemInicial = origemId;

        _busca = Campo("PRODUTO (CÓDIGO, CÓDIGO DE BARRAS OU NOME + ENTER)", new TextBox(), null, 4);
        _busca.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Buscar(); } };

        _produtoInfo = new TextBlock
        {
            Text = "Nenhum produto escolhido.", Foreground = (System.Windows.Media.Brush)FindResource("TextoSuave"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12), FontSize = 13,
        };
        Corpo.Children.Add(_produtoInfo);

        var (esq, dir) = Linha();
        _origem = Campo("DE (ORIGEM) *", new ComboBox(), esq, 12);
        _destino = Campo("PARA (DESTINO) *", new ComboBox(), dir, 12);
        _origem.SelectionChanged += (_, _) => AtualizarPrevia();
        _destino.SelectionChanged += (_, _) => AtualizarPrevia();

        _quantidade = Campo("QUANTIDADE *", CampoQtd(), null, 4);
        _quantidade.TextChanged += (_, _) => AtualizarPrevia();

        _previa = new TextBlock
        {
            FontSize = 12.5, Foreground = (System.Windows.Media.Brush)FindResource("TextoSuave"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        };
        Corpo.Children.Add(_previa);

        _obs = Campo("OBSERVAÇÃO", new TextBox { MaxLength = 300 }, null, 12);

        Botao("Cancelar", Close, false, false, true);
        Botao("Transferir e lançar outro", () => Salvar(continuar: true));
        Botao("Transferir", () => Salvar(continuar: false), padrao: true);

        // Ctrl+Enter salva em qualquer campo
        InputBindings.Add(new System.Windows.Input.KeyBinding(
            new RelayAcao(() => Salvar(continuar: false)), System.Windows.Input.Key.Enter, System.Windows.Input.ModifierKeys.Control));

        // If the id is given but Obter returns null, the window falls back to the empty search
        // state; with a product already chosen, focus skips to the quantity.
        if (produtoId is { } id && _produtos.Obter(id) is { } preenchido)
        {
            Definir(preenchido);
            Loaded += (_, _) => _quantidade.Focus();
        }
        else
        {
            Loaded += (_, _) => _busca.Focus();
        }
    }

    private void Buscar()
    {
        // When LerProduto yields null, nothing changes and any previously chosen product stays in
        // place.
        if (LerProduto(_busca.Text) is { } p)
        {
            Definir(p);
            _quantidade.Focus();
        }
    }

    private void Definir(Produto p)
    {
        // Balances are loaded first; if that call fails, the previous product, texts and combos
        // are left untouched.
        if (!Dialogo.Tentar(() => _saldos = _servico.SaldosDoProduto(p.Id)))
        {
            return;
        }

        _produto = p;
        _busca.Text = $"{p.Codigo} — {p.Nome}";
        _produtoInfo.Text = $"Estoque total: {Numero.Qtd(p.EstoqueAtual)} {p.Unidade} · " +
                            string.Join(" · ", _saldos.Where(s => s.Quantidade > 0).Select(s => $"{s.Deposito}: {Numero.Qtd(s.Quantidade)}"));
        _produtoInfo.Foreground = (System.Windows.Media.Brush)FindResource("Texto");

        // The current selections are kept so that picking another product reuses the same
        // warehouses where possible; on the first pick, the origin falls back to _origemInicial.
        int? origemAntes = (_origem.SelectedItem as Opcao)?.Id ?? _origemInicial;
        int? destinoAntes = (_destino.SelectedItem as Opcao)?.Id;

        var opcoes = _saldos.Select(s => new Opcao(
            s.DepositoId, $"{s.Deposito} — {Numero.Qtd(s.Quantidade)} {s.Unidade}",
            s.Quantidade)).ToList();

        // Origin lists only warehouses with stock, while destination lists all of them. For
        // example, with A=5 and B=0, origin shows only A, and destination shows A and B and
        // selects B.
        _origem.ItemsSource = opcoes.Where(o => o.Saldo > 0).ToList();
        _origem.SelectedItem = ((List<Opcao>)_origem.ItemsSource).FirstOrDefault(o => o.Id == origemAntes)
                               ?? ((List<Opcao>)_origem.ItemsSource).FirstOrDefault();

        _destino.ItemsSource = opcoes;
        var origemId = (_origem.SelectedItem as Opcao)?.Id;
        // Destination keeps the previous choice unless it now equals the origin, otherwise it
        // takes the first warehouse that differs; if the origin is the only warehouse, nothing is
        // selected.
        _destino.SelectedItem = opcoes.FirstOrDefault(o => o.Id == destinoAntes && o.Id != origemId)
                                ?? opcoes.FirstOrDefault(o => o.Id != origemId);

        AtualizarPrevia();
    }

    private void AtualizarPrevia()
    {
        // A blank, unparsable or non-positive quantity clears the preview; the only message kept
        // is the one for a product with no stock in any warehouse.
        if (_produto is null || _origem.SelectedItem is not Opcao origem || _destino.SelectedItem is not Opcao destino
            || !Numero.TentarLer(_quantidade.Text, out var qtd) || string.IsNullOrWhiteSpace(_quantidade.Text) || qtd <= 0)
        {
            _previa.Text = _produto is not null && !_saldos.Any(s => s.Quantidade > 0)
                ? "O produto está sem estoque em todos os depósitos." : "";
            _previa.Foreground = (System.Windows.Media.Brush)FindResource("TextoSuave");
            return;
        }

        if (origem.Id == destino.Id)
        {
            _previa.Text = "Origem e destino são o mesmo depósito.";
            _previa.Foreground = (System.Windows.Media.Brush)FindResource("Perigo");
            return;
        }

        // With origin 5, destination 2 and quantity 3, the preview shows origin 2 and destination
        // 5 plus the unchanged EstoqueAtual; with quantity 8, it shows "tem só 5" in the danger
        // colour. The preview itself only warns.
        var falta = qtd > origem.Saldo;
        // The warehouse name is taken back from the option text by cutting at the " — " separator
        // that Definir builds.
        var texOrigem = origem.Texto.Split(" — ")[0];
        var texDestino = destino.Texto.Split(" — ")[0];
        _previa.Text = falta
            ? $"{texOrigem} tem só {Numero.Qtd(origem.Saldo)} {_produto.Unidade}."
            : $"Depois: {texOrigem} {Numero.Qtd(origem.Saldo - qtd)} · {texDestino} {Numero.Qtd(destino.Saldo + qtd)} {_produto.Unidade} (total continua {Numero.Qtd(_produto.EstoqueAtual)}).";
        _previa.Foreground = (System.Windows.Media.Brush)FindResource(falta ? "Perigo" : "TextoSuave");
    }

    private void Salvar(bool continuar)
    {
        // Any exception thrown in here stops the save before or during the service call, so
        // _salvou and the form reset are reached only after Transferir returns.
        Dialogo.Tentar(() =>
        {
            if (_produto is null) { throw new RegraNegocioException("Escolha o produto (digite o código e tecle Enter)."); }

            var origem = _origem.SelectedItem as Opcao ?? throw new RegraNegocioException("Escolha o depósito de origem (com saldo do produto).");
            var destino = _destino.SelectedItem as Opcao ?? throw new RegraNegocioException("Escolha o depósito de destino.");
            if (string.IsNullOrWhiteSpace(_quantidade.Text)) { throw new RegraNegocioException("Informe a quantidade."); }

            var qtd = Numero.Ler(_quantidade.Text, "Quantidade");

            // The wait cursor is cleared in finally, so it is also reset when Transferir throws.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                _servico.Transferir(_produto.Id, origem.Id, destino.Id, qtd, _obs.Text, Sessao.UsuarioId, "Desktop");
            }
            finally { System.Windows.Input.Mouse.OverrideCursor = null; }

            _salvou = true;
            if (!continuar)
            {
                Close();
                return;
            }

            // Clearing the product makes AtualizarPrevia and Salvar reject the form until a new
            // product is picked. Clearing the ItemsSource drops the origin selection, so the next
            // Definir falls back to _origemInicial again.
            _produto = null;
            _saldos = [];
            _busca.Text = _quantidade.Text = _obs.Text = "";
            _produtoInfo.Text = "✓ Transferência registrada. Escolha o próximo produto.";
            _produtoInfo.Foreground = (System.Windows.Media.Brush)FindResource("PrimariaEscura");
            _origem.ItemsSource = _destino.ItemsSource = null;
            _previa.Text = "";
            _busca.Focus();
        });
    }

    /// <summary>
    /// Carries the balance so the preview can be computed without querying again; ToString supplies
    /// the text the combo boxes display.
    /// </summary>
    private sealed record Opcao(int Id, string Texto, decimal Saldo)
    {
        public override string ToString() => Texto;
    }
}
