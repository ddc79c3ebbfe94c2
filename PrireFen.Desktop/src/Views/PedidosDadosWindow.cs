/*
 * Shows a modal form that gathers customer, delivery and payment details for an order and returns
 * them as a DadosPedido, or null when the form is closed without confirming. Pedir builds the
 * window, blocks on ShowDialog and then reads _resultado, which only Confirmar sets. A phone
 * lookup runs on a worker thread: one match fills the fields, several fill a picker, and none
 * marks the customer as new. _clienteId and _telefoneVinculado record which customer record the
 * current phone digits belong to, and an edit that changes those digits drops the link.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Infra;
using PrireFen.Dominio;
namespace PrireFen.Desktop.Views;
/// <summary>
/// Coleta os dados do pedido (cliente, endereço, taxa, observação…) antes de
/// enviar/lançar. Cliente opcional nos pedidos de balcão — no delivery telefone
/// e endereço são obrigatórios.
/// </summary>
public sealed class PedidosDadosWindow : PedidosJanelaBase
{
    private readonly TipoPedido _tipo;
    private readonly Pedido? _atual;
    private readonly TextBox _telefone, _nome, _endereco, _bairro, _referencia, _taxa, _troco, _previsao, _obs;
    private readonly ComboBox _forma, _encontrados;
    private readonly TextBlock _infoCliente;
    /// <summary>
    /// Id of the customer record linked to this order; null means a new or unlinked customer.
    /// </summary>
    private int? _clienteId;
    /// <summary>
    /// Digits-only phone captured when the link was made; the phone box is compared against it to
    /// detect a different number.
    /// </summary>
    private string _telefoneVinculado = "";
    /// <summary>
    /// Stays null unless Confirmar passes validation, so cancelling or closing the window makes
    /// Pedir return null.
    /// </summary>
    private DadosPedido? _resultado;

    /// <summary>
    /// ShowDialog blocks until the window closes, so _resultado is read only after Confirmar or
    /// Cancel has finished.
    /// </summary>
    public static DadosPedido? Pedir(TipoPedido tipo, Pedido? atual)
    {
        var janela = new PedidosDadosWindow(tipo, atual) { Owner = Application.Current.MainWindow };
        janela.ShowDialog();
        return janela._resultado;
    }

    /// <summary>
    /// Width is 560; the confirm button reads "Enviar para a tela" for a new order and "Salvar"
    /// when editing one.
    /// </summary>
    private PedidosDadosWindow(TipoPedido tipo, Pedido? atual)
        : base(TituloDe(tipo, atual), MensagemDe(tipo), 560, atual == null ? "Enviar para a tela" : "Salvar")
    {
        _tipo = tipo;
        _atual = atual;

        // Busca do cliente
        _infoCliente = new TextBlock { Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        _telefone = Campo(40);
        var btBuscar = new Button { Content = "Buscar", Style = (Style)FindResource("BotaoSecundario"), Width = 90, Margin = new Thickness(10, 0, 0, 0) };
        btBuscar.Click += async (_, _) => await BuscarClienteAsync();
        _telefone.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; await BuscarClienteAsync(); }
        };
        // The silent lookup runs only when no customer is linked and the name is empty, so leaving
        // the box never overwrites a typed name or an existing link.
        _telefone.LostFocus += async (_, _) =>
        {
            // Tab direto para o nome, sem ter buscado ainda.
            if (_clienteId == null && _nome.Text.Length == 0) await BuscarClienteAsync(silencioso: true);
        };
        _encontrados = new ComboBox { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        // Clearing ItemsSource in DesvincularSeTrocouTelefone leaves SelectedItem null, so the
        // pattern check skips Preencher in that case.
        _encontrados.SelectionChanged += (_, _) =>
        {
            if (_encontrados.SelectedItem is Cliente c) Preencher(c);
        };

        _nome = Campo(100);
        _endereco = Campo(200);
        _bairro = Campo(100);
        _referencia = Campo(150);

        var linhaTelefone = new DockPanel();
        DockPanel.SetDock(btBuscar, Dock.Right);
        linhaTelefone.Children.Add(btBuscar);
        linhaTelefone.Children.Add(_telefone);

        // No delivery a busca do telefone preenche nome e endereço quando há cadastro.
        var delivery = tipo == TipoPedido.Delivery;
        // The name box is shown for every order type; in delivery the lookup fills it when a
        // record exists, and it can be typed otherwise.
        Corpo.Children.Add(Grupo("Cliente", _nome));
        Corpo.Children.Add(Grupo("Telefone", linhaTelefone, 4));
        Corpo.Children.Add(_infoCliente);
        Corpo.Children.Add(_encontrados);
        // Subscribed before the edit pre-fill below; _clienteId is still null when _telefone.Text
        // is set there, so the handler returns without unlinking.
        _telefone.TextChanged += (_, _) => DesvincularSeTrocouTelefone();
        if (delivery)
        {
            Corpo.Children.Add(Grupo("Endereço de entrega *", _endereco));
            Corpo.Children.Add(Grupo("Bairro", _bairro));
            Corpo.Children.Add(Grupo("Referência", _referencia));
        }

        // Taxa / troco / previsão
        _taxa = Campo(12, true);
        // Delivery uses the existing order's fee when it is above zero, otherwise Config.Taxa;
        // other order types start at 0. Editing a delivery saved with a fee of 0 therefore shows
        // Config.Taxa.
        _taxa.Text = Numero.Moeda(tipo == TipoPedido.Delivery ? (atual?.TaxaEntrega > 0 ? atual.TaxaEntrega : Config.Taxa) : 0m);
        _troco = Campo(12, true);
        _previsao = Campo(5, true);
        Corpo.Children.Add(Lado(Grupo("Taxa de entrega", _taxa), Grupo("Troco para (opcional)", _troco)));
        _forma = new ComboBox();
        _forma.Items.Add("A combinar");
        _forma.Items.Add(FormaPagamento.Dinheiro.Nome());
        _forma.Items.Add(FormaPagamento.Pix.Nome());
        _forma.Items.Add(FormaPagamento.Cartao.Nome());
        _forma.Items.Add(FormaPagamento.Link.Nome());
        // These indexes must match the item order added above and the reverse switch in Confirmar;
        // a null or unlisted payment form selects index 0, "A combinar".
        _forma.SelectedIndex = atual?.FormaPagamentoPrevista switch
        {
            FormaPagamento.Dinheiro => 1, FormaPagamento.Pix => 2, FormaPagamento.Cartao => 3, FormaPagamento.Link => 4, _ => 0
        };
        // Change is only enabled for "A combinar" (0) and Dinheiro (1).
        _forma.SelectionChanged += (_, _) => _troco.IsEnabled = _forma.SelectedIndex is 0 or 1;
        // Sets the starting state directly, because the SelectedIndex assignment above ran before
        // this handler was attached.
        _troco.IsEnabled = _forma.SelectedIndex <= 1;
        Corpo.Children.Add(Lado(Grupo("Forma de pagamento", _forma), Grupo("Previsão (min)", _previsao)));

        // Observação livre
        _obs = Campo(500);
        Corpo.Children.Add(Grupo("Observação", _obs, 0));

        // Preenche a partir do pedido (Editar) ou decide como começa (Novo).
        if (atual != null)
        {
            _telefone.Text = atual.Telefone;
            _nome.Text = atual.ClienteNome;
            _endereco.Text = atual.Endereco;
            _bairro.Text = atual.Bairro;
            _referencia.Text = atual.Referencia;
            if (atual.TrocoPara > 0) _troco.Text = Numero.Moeda(atual.TrocoPara!.Value);
            // Converts the stored UTC time back to minutes remaining, rounded up: 12.3 minutes
            // left shows "13". A time already past leaves the box empty.
            if (atual.PrevisaoEm is { } prev && prev > DateTime.UtcNow) _previsao.Text = ((int)Math.Ceiling((prev - DateTime.UtcNow).TotalMinutes)).ToString();
            _obs.Text = atual.Observacao;
            // Assigned after _telefone.Text so the TextChanged handler sees no linked customer and
            // keeps this link.
            _clienteId = atual.ClienteId;
            // For example, "(11) 9999-8888" becomes "1199998888".
            _telefoneVinculado = new string((atual.Telefone ?? "").Where(char.IsDigit).ToArray());
        }
        else
        {
            // Foco de entrada: telefone no delivery (a busca preenche o resto),
            // nome nos demais.
            Loaded += (_, _) => ((FrameworkElement)(delivery ? _telefone : _nome)).Focus();
        }
    }

    /// <summary>
    /// When editing, the title uses the order's label; otherwise it is chosen by the order type.
    /// </summary>
    private static string TituloDe(TipoPedido t, Pedido? atual) => atual != null
        ? "Dados — " + PedidoTexto.Rotulo(atual)
        : t switch { TipoPedido.Delivery => "Novo delivery", TipoPedido.Retirada => "Nova encomenda para retirada", _ => "Novo pedido de balcão" };

    private static string MensagemDe(TipoPedido t) => t switch
    {
        TipoPedido.Delivery => "Digite o telefone e tecle Enter: se o cliente já comprou, nome e endereço são preenchidos.",
        TipoPedido.Retirada => "O cliente recebe uma senha do dia para retirar o pedido no balcão.",
        _ => "Dados opcionais do cliente e observações para a cozinha.",
    };

    /// <summary>Busca por telefone; <paramref name="silencioso"/> evita mensagens de "não encontrado".</summary>
    private async Task BuscarClienteAsync(bool silencioso = false)
    {
        string tel = _telefone.Text;
        // Needs at least 8 digits before searching: "9999-888" has 7, so no lookup runs.
        int digitos = tel.Where(char.IsDigit).Count();
        if (digitos < 8)
        {
            if (!silencioso) _infoCliente.Text = "Digite o telefone com DDD.";
            return;
        }
        try
        {
            // The phone text is copied to tel first so the worker thread never touches the
            // TextBox; the await resumes on the UI thread before the controls are updated.
            var matches = await Task.Run(() => new PedidoServico().BuscarClientesPorTelefone(tel));
            _encontrados.ItemsSource = matches;
            // The picker appears only when there is more than one match.
            _encontrados.Visibility = matches.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            if (matches.Count == 1) Preencher(matches[0]);
            else if (matches.Count > 1)
            {
                _infoCliente.Foreground = (Brush)FindResource("Info");
                _infoCliente.Text = $"{matches.Count} clientes com esse telefone: escolha acima.";
            }
            else
            {
                // No record exists for the number, so any earlier link is dropped.
                _clienteId = null;
                _infoCliente.Foreground = (Brush)FindResource("TextoSuave");
                _infoCliente.Text = "Cliente novo: ele será cadastrado com este telefone e endereço.";
                if (!silencioso) _nome.Focus();
            }
        }
        catch (Exception ex)
        {
            // Lookup errors are shown only for explicit searches; the silent lookup on leaving the
            // box swallows them.
            if (!silencioso) Dialogo.Erro(ex);
        }
    }

    /// <summary>Apenas dígitos, para comparar telefones independente de máscara.</summary>
    private static string Digitos(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Apagou e redigitou outro telefone: o cliente vinculado antes não vale
    /// mais, senão o pedido carregaria o telefone novo ligado a um cadastro
    /// diferente. Re-entrar pelo Enter (repetir este mesmo número) re-vincula.
    /// </summary>
    private void DesvincularSeTrocouTelefone()
    {
        // Returns when nothing is linked or the digits are unchanged, so "11 99998888" retyped as
        // "(11) 9999-8888" keeps the link.
        if (_clienteId == null || Digitos(_telefone.Text) == _telefoneVinculado) return;
        _clienteId = null;
        _encontrados.ItemsSource = null;
        _encontrados.Visibility = Visibility.Collapsed;
        _infoCliente.Foreground = (Brush)FindResource("TextoSuave");
        // Only delivery shows a hint, because the lookup is what fills its address.
        _infoCliente.Text = _tipo == TipoPedido.Delivery
            ? "Telefone alterado: tecle Enter para buscar o cadastro deste número."
            : "";
    }

    private void Preencher(Cliente c)
    {
        _clienteId = c.Id;
        // Records the digits currently in the box as the ones this customer belongs to.
        _telefoneVinculado = Digitos(_telefone.Text);
        _nome.Text = c.Nome;
        // A blank address or neighbourhood on the record keeps what is already typed.
        if (!string.IsNullOrWhiteSpace(c.Endereco)) _endereco.Text = c.Endereco;
        if (!string.IsNullOrWhiteSpace(c.Bairro)) _bairro.Text = c.Bairro;
        _infoCliente.Foreground = (Brush)FindResource("PrimariaEscura");
        _infoCliente.Text = "✓ Cliente cadastrado" + (string.IsNullOrWhiteSpace(c.Endereco) ? " (sem endereço salvo)." : ". Confira o endereço.");
        // Selecting the address lets the operator confirm it or simply type over it.
        _endereco.Focus();
        _endereco.SelectAll();
    }

    /// <summary>
    /// Any exception thrown here leaves _resultado unset and skips Close, so the window stays open
    /// with focus on the offending field.
    /// </summary>
    protected override void Confirmar()
    {
        // A blank box counts as 0; other text is parsed by Numero.Ler, which receives the field
        // name.
        decimal Valor(TextBox t, string campo) =>
            string.IsNullOrWhiteSpace(t.Text) ? 0m : Numero.Ler(t.Text, campo);
        decimal taxa = Valor(_taxa, "Taxa de entrega");
        decimal troco = Valor(_troco, "Troco para");
        int? previsao = null;
        if (!string.IsNullOrWhiteSpace(_previsao.Text))
        {
            // Accepts only a non-negative integer: "40" becomes 40, while "-5" or "40min" raise an
            // error.
            if (!int.TryParse(_previsao.Text.Trim(), out int m) || m < 0)
                throw new RegraNegocioException("Previsão inválida: informe os minutos (ex.: 40).");
            previsao = m;
        }
        var dados = new DadosPedido
        {
            ClienteId = _clienteId,
            ClienteNome = _nome.Text,
            Telefone = _telefone.Text,
            Endereco = _endereco.Text,
            Bairro = _bairro.Text,
            Referencia = _referencia.Text,
            TaxaEntrega = taxa,
            TrocoPara = troco > 0 ? troco : null,
            FormaPrevista = _forma.SelectedIndex switch
            {
                1 => FormaPagamento.Dinheiro, 2 => FormaPagamento.Pix, 3 => FormaPagamento.Cartao, 4 => FormaPagamento.Link, _ => null,
            },
            PrevisaoMinutos = previsao,
            Observacao = _obs.Text,
            Entregador = _atual?.Entregador,
        };
        // Delivery checks phone, then name, then address, focusing the first one that is missing.
        if (_tipo == TipoPedido.Delivery)
        {
            if (string.IsNullOrWhiteSpace(dados.Telefone)) { _telefone.Focus(); throw new RegraNegocioException("Informe o telefone do cliente."); }
            if (string.IsNullOrWhiteSpace(dados.ClienteNome)) { _nome.Focus(); throw new RegraNegocioException("Informe o nome do cliente."); }
            if (string.IsNullOrWhiteSpace(dados.Endereco)) { _endereco.Focus(); throw new RegraNegocioException("Informe o endereço de entrega."); }
        }
        // Pickup orders require only the name; counter orders require no field.
        if (_tipo == TipoPedido.Retirada && string.IsNullOrWhiteSpace(dados.ClienteNome))
        {
            _nome.Focus();
            throw new RegraNegocioException("Informe o nome de quem vai retirar.");
        }
        _resultado = dados;
        Close();
    }
}
