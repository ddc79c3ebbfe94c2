/*
 * Runs the point-of-sale payment dialog, where the amount due is settled with one or more payment
 * lines, each in its own form. Abrir opens the window modally and returns the collected result, or
 * null when the window closes without confirming. Each entry goes through AdicionarAsync, which
 * checks the amount against what is still missing and builds a Linha. It then refreshes the totals
 * through Atualizar. Pago and Falta are always recomputed from the shared _linhas collection, so
 * removing a line needs no extra bookkeeping. Confirmar turns the lines into a ResultadoPagamento
 * and closes the window once nothing is missing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Key = System.Windows.Input.Key;
using TextBox = System.Windows.Controls.TextBox;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Tela de pagamento misto do PDV.
///
/// Você informa o VALOR e o "Pagar" lança da forma que estiver escolhida
/// (Dinheiro/Débito/Crédito/Pix/Fiado/Vale-troca). Passou do que está sendo
/// cobrado vira TROCO — mas só o DINHEIRO pode passar do que falta. Repete até
/// quitar a conta. Delete remove a linha selecionada (ou a última).
/// </summary>
public partial class PdvPagamentoWindow : Window
{
    /// <summary>
    /// Amount due, rounded to two decimals in the constructor so that comparisons with summed line
    /// values are exact.
    /// </summary>
    private readonly decimal _total;
    /// <summary>
    /// Payment form currently chosen; AdicionarAsync reads it to decide how the next line is built.
    /// </summary>
    private FormaPagamento _forma;
    /// <summary>
    /// Stays null unless Confirmar succeeds, so closing the window any other way yields no result.
    /// </summary>
    private ResultadoPagamento? _resultado;
    /// <summary>
    /// Set only while the voucher lookup is awaited; AdicionarAsync and Confirmar both return early
    /// while it is true.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Bound to the list as its ItemsSource, so adding or removing a line updates the list view
    /// directly.
    /// </summary>
    private readonly ObservableCollection<Linha> _linhas = new();

    internal ResultadoPagamento? Resultado => _resultado;

    /// <summary>
    /// Shows the dialog modally over the main window and returns _resultado after it closes: the
    /// confirmed payments, or null if the user left without confirming.
    /// </summary>
    public static ResultadoPagamento? Abrir(decimal total, Cliente? clienteAtual, FormaPagamento formaInicial)
    {
        var janela = new PdvPagamentoWindow(total, clienteAtual, formaInicial) { Owner = Application.Current.MainWindow };
        janela.ShowDialog();
        return janela._resultado;
    }

    internal PdvPagamentoWindow(decimal total, Cliente? clienteAtual, FormaPagamento formaInicial)
    {
        InitializeComponent();

        // A total such as 10.005 becomes 10.00 or 10.01 here, and every later Falta check uses
        // that rounded figure.
        _total = decimal.Round(total, 2);
        Lista.ItemsSource = _linhas;
        ClienteFiado.Cliente = clienteAtual;

        // No option button exists for Misto, so a mixed initial form starts on cash instead.
        Selecionar(formaInicial == FormaPagamento.Misto ? FormaPagamento.Dinheiro : formaInicial, focar: false);

        PreviewKeyDown += Janela_PreviewKeyDown;
        // Deferred to Loaded so the totals and the suggested amount are filled in and focused once
        // the controls are ready.
        Loaded += (_, _) =>
        {
            Atualizar();
            Valor.Focus();
            Valor.SelectAll();
        };
    }

    // --- estado ---

    private decimal Pago => _linhas.Sum(l => l.Valor);
    /// <summary>
    /// Floored at zero so the display and the checks never see a negative remainder.
    /// </summary>
    private decimal Falta => decimal.Max(0, _total - Pago);

    /// <summary>
    /// Recomputes every figure from _linhas and also overwrites the amount box with a suggestion,
    /// so whatever was typed there is replaced on each refresh.
    /// </summary>
    private void Atualizar()
    {
        TextoTotal.Text = _total.ToString("C2");
        TextoPago.Text = Pago.ToString("C2");

        // Change is summed per line, but only cash lines can produce any (see Linha.Troco).
        var troco = _linhas.Sum(l => l.Troco);
        // Example: total 50 paid with 70 in cash gives Pago 50, Falta 0 and change 20, so the
        // label reads TROCO 20.00.
        if (Falta == 0 && troco > 0)
        {
            RotuloFalta.Text = "TROCO";
            TextoFalta.Text = troco.ToString("C2");
        }
        else
        {
            RotuloFalta.Text = "FALTA";
            TextoFalta.Text = Falta.ToString("C2");
        }
        TextoTroco.Text = troco.ToString("C2");

        Vazio.Visibility = _linhas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A zero total may be confirmed with no lines; otherwise at least one line is required and
        // nothing may be missing.
        BotaoConfirmar.IsEnabled = Falta == 0 && (_linhas.Count > 0 || _total == 0);
        BotaoAdicionar.IsEnabled = Falta > 0;

        // Sugere o que falta.
        Valor.Text = Falta > 0 ? Numero.Moeda(Falta) : "";
    }

    /// <summary>
    /// A null or empty message hides the error box, which is how other methods clear an earlier
    /// error.
    /// </summary>
    private void Erro(string? msg)
    {
        TextoErro.Text = msg ?? "";
        CaixaErro.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    // --- seleção do tipo de pagamento ---

    internal void Selecionar(FormaPagamento f, bool focar = true)
    {
        // Checks the matching option button and shows only the detail panels that this form needs.
        _forma = f;

        (f switch
        {
            FormaPagamento.Debito => FDebito,
            FormaPagamento.Credito => FCredito,
            FormaPagamento.Pix => FPix,
            FormaPagamento.Fiado => FFiado,
            FormaPagamento.ValeTroca => FVale,
            _ => FDinheiro,
        }).IsChecked = true;

        var cartao = f is FormaPagamento.Debito or FormaPagamento.Credito;
        PainelCartao.Visibility = AvisoCartao.Visibility = cartao ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the instalments panel's space for debit, so the
        // layout does not jump between debit and credit.
        PainelParcelas.Visibility = f == FormaPagamento.Credito ? Visibility.Visible : Visibility.Hidden;
        PainelVale.Visibility = f == FormaPagamento.ValeTroca ? Visibility.Visible : Visibility.Collapsed;
        PainelFiado.Visibility = f == FormaPagamento.Fiado ? Visibility.Visible : Visibility.Collapsed;

        Erro(null);

        // With focar false, as from the constructor or after a credit line, the current focus is
        // left alone.
        if (!focar) return;
        if (cartao) Nsu.Focus();
        else if (f == FormaPagamento.ValeTroca) CodigoVale.Focus();
        else if (f == FormaPagamento.Fiado) ClienteFiado.Focar();
        else Valor.Focus();
    }

    private void Forma_Click(object sender, RoutedEventArgs e)
    {
        // Maps the clicked button back to its form; any sender not listed here falls back to cash.
        var f = sender == FDebito ? FormaPagamento.Debito
            : sender == FCredito ? FormaPagamento.Credito
            : sender == FPix ? FormaPagamento.Pix
            : sender == FFiado ? FormaPagamento.Fiado
            : sender == FVale ? FormaPagamento.ValeTroca
            : FormaPagamento.Dinheiro;
        Selecionar(f);
    }

    // --- teclado ---

    private void Janela_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var tecla = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt+tecla entra como Key.System

        // F4, F6, F7, F8, F9 e F11 escolhem a forma de pagamento.
        var forma = tecla switch
        {
            Key.F4 => FormaPagamento.Dinheiro,
            Key.F6 => FormaPagamento.Debito,
            Key.F7 => FormaPagamento.Credito,
            Key.F8 => FormaPagamento.Pix,
            Key.F9 => FormaPagamento.Fiado,
            Key.F11 => FormaPagamento.ValeTroca,
            _ => (FormaPagamento?)null,
        };
        // A recognised function key switches the form and stops the key from reaching the focused
        // control.
        if (forma != null)
        {
            e.Handled = true;
            Selecionar(forma.Value);

            // Dinheiro e Pix lançam direto o valor da caixinha.
            // Cartão, Fiado e Vale pedem detalhes, por isso continuam no botão.
            if ((forma == FormaPagamento.Dinheiro || forma == FormaPagamento.Pix) && Falta > 0) _ = AdicionarAsync();
            return;
        }

        // F10 finaliza.
        if (tecla == Key.F10) { e.Handled = true; Confirmar(); }
    }

    // Caixinha do valor: Enter = pagar o que está na caixinha.
    private void Valor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;

        // Enter on an empty box with nothing missing finishes the sale instead of adding a line.
        if (Falta == 0 && string.IsNullOrWhiteSpace(Valor.Text)) { Confirmar(); return; }

        // Sem o código do vale na mão, levar o foco pra lá evita um aviso de
        // campo em branco.
        if (_forma == FormaPagamento.ValeTroca && string.IsNullOrWhiteSpace(CodigoVale.Text)) { CodigoVale.Focus(); return; }
        // Fiado sem cliente: leva o foco para a escolha do cliente.
        if (_forma == FormaPagamento.Fiado && ClienteFiado.Cliente == null) { ClienteFiado.Focar(); return; }

        _ = AdicionarAsync();
    }

    // Enter no NSU/parcelas/código do vale/bandeira = lançar.
    private void Detalhe_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _ = AdicionarAsync();
    }

    private void Adicionar_Click(object sender, RoutedEventArgs e) => _ = AdicionarAsync();

    /// <summary>
    /// Builds at most one Linha from the amount box and the selected form. Every rejected case
    /// shows a message, moves focus to the field at fault and adds nothing.
    /// </summary>
    internal async Task AdicionarAsync()
    {
        if (_ocupado) return;
        Erro(null);

        var falta = Falta;
        if (falta <= 0)
        {
            Erro("O pagamento já está completo. Confirme a venda (Enter ou F10).");
            BotaoConfirmar.Focus();
            return;
        }

        // The blank-box check comes after parsing, so it only applies when the parser accepts
        // blank text.
        if (!Numero.TentarLer(Valor.Text, out var valor))
        {
            Erro("Valor inválido.");
            Valor.Focus();
            return;
        }

        // Caixa vazia: preenche com o que está faltando.
        valor = string.IsNullOrWhiteSpace(Valor.Text) ? falta : decimal.Round(valor, 2);
        if (valor <= 0) { Erro("Informe um valor maior que zero."); Valor.Focus(); return; }

        Linha? linha = null;

        switch (_forma)
        {
            case FormaPagamento.Dinheiro:
            {
                // Pode passar do que falta: o excedente é o troco.
                var aplicado = decimal.Min(valor, falta);
                var troco = valor - aplicado;
                linha = new Linha
                {
                    Pagamento = new PagamentoNovo(FormaPagamento.Dinheiro, aplicado, valor),
                    Nome = "Dinheiro",
                    Detalhe = troco > 0 ? $"recebido {valor:C2} · troco {troco:C2}" : $"recebido {valor:C2}",
                };
                break;
            }

            case FormaPagamento.Debito:
            case FormaPagamento.Credito:
            case FormaPagamento.Pix:
            {
                // Card and Pix amounts must fit within what is missing, because these forms give
                // no change.
                if (valor > falta)
                {
                    Erro($"Só pagamento em dinheiro pode passar do que falta ({falta:C2}).");
                    Valor.Focus();
                    return;
                }

                var parcelas = 1;
                // The parse only runs for credit; debit and Pix keep one instalment. Text that is
                // not a number, and values such as 0 or 25, are rejected.
                if (_forma == FormaPagamento.Credito &&
                    (!int.TryParse(Parcelas.Text.Trim(), out parcelas) || parcelas < 1 || parcelas > 24))
                {
                    Erro("Parcelas: de 1 a 24.");
                    Parcelas.Focus();
                    return;
                }

                // Pix records neither an authorisation code nor a card brand.
                var nsu = _forma == FormaPagamento.Pix ? null : Nsu.Text.Trim();
                var rede = _forma == FormaPagamento.Pix ? null : Bandeira.Text.Trim();

                var detalhe = new List<string>();
                if (!string.IsNullOrEmpty(rede)) detalhe.Add(rede!);
                if (parcelas > 1) detalhe.Add($"{parcelas}x");
                if (!string.IsNullOrEmpty(nsu)) detalhe.Add($"NSU {nsu}");

                linha = new Linha
                {
                    Pagamento = new PagamentoNovo(_forma, valor, Bandeira: rede, Autorizacao: nsu, Parcelas: parcelas),
                    Nome = _forma.Nome(),
                    Detalhe = detalhe.Count == 0
                        ? _forma == FormaPagamento.Pix ? "confira o recebimento no app do banco" : "sem NSU"
                        : string.Join(" · ", detalhe),
                };

                // Card fields are reset after use so the next card line does not carry over the
                // previous NSU, brand or instalments.
                Nsu.Clear();
                Bandeira.Text = "";
                Parcelas.Text = "1";
                break;
            }

            case FormaPagamento.Fiado:
            {
                if (valor > falta)
                {
                    Erro($"Só pagamento em dinheiro pode passar do que falta ({falta:C2}).");
                    Valor.Focus();
                    return;
                }
                // A sale allows only one credit-account line, which is why Confirmar can take the
                // customer from the first such line.
                if (_linhas.Any(l => l.Pagamento.Forma == FormaPagamento.Fiado))
                {
                    Erro("O fiado já está lançado. Para mudar o valor ou o cliente, remova a linha.");
                    return;
                }

                var cliente = ClienteFiado.Cliente;
                if (cliente == null)
                {
                    Erro("Escolha o cliente do fiado.");
                    ClienteFiado.Focar();
                    return;
                }

                linha = new Linha
                {
                    Pagamento = new PagamentoNovo(FormaPagamento.Fiado, valor),
                    Nome = "Fiado",
                    Detalhe = cliente.Nome,
                    Cliente = cliente,
                };
                break;
            }

            case FormaPagamento.ValeTroca:
            {
                // The normalised code is used both for the lookup and for matching lines already
                // added, so two spellings of one voucher are counted together.
                var codigo = ValeTrocaServico.Normalizar(CodigoVale.Text);
                if (codigo == null) { Erro("Escaneie ou digite o código do vale-troca."); CodigoVale.Focus(); return; }

                if (valor > falta)
                {
                    Erro($"Só pagamento em dinheiro pode passar do que falta ({falta:C2}).");
                    Valor.Focus();
                    return;
                }

                ValeTroca vale;
                // The flag is cleared in finally, so a failed lookup does not block later entries.
                _ocupado = true;
                try
                {
                    // A consulta pode demorar; _ocupado evita um segundo lançamento
                    // enquanto ela não volta.
                    vale = await Task.Run(() => new ValeTrocaServico().ConsultarParaUso(codigo));
                }
                catch (RegraNegocioException ex)
                {
                    Erro(ex.Message);
                    CodigoVale.SelectAll();
                    CodigoVale.Focus();
                    return;
                }
                catch (Exception ex)
                {
                    Dialogo.Erro(ex);
                    return;
                }
                finally { _ocupado = false; }

                // Desconta o que este mesmo vale já cobre em outras linhas desta venda.
                var emUso = _linhas
                    .Where(l => l.Pagamento.Forma == FormaPagamento.ValeTroca && l.Pagamento.CodigoVale == codigo)
                    .Sum(l => l.Valor);
                var disponivel = vale.Saldo - emUso;
                // When nothing is left, the error is set and linha stays null, so the method
                // returns before adding anything.
                if (disponivel <= 0)
                {
                    Erro($"O vale {codigo} já está todo usado nesta venda.");
                    break;
                }

                // O vale não dá troco: a linha nunca passa do saldo disponível
                // nem do que falta.
                var naLinha = decimal.Min(decimal.Min(valor, disponivel), Falta);
                linha = new Linha
                {
                    Pagamento = new PagamentoNovo(FormaPagamento.ValeTroca, naLinha, CodigoVale: codigo),
                    Nome = "Vale-troca",
                    Detalhe = $"{codigo} · saldo {vale.Saldo:C2}" + (disponivel - naLinha > 0 ? $" · sobra {disponivel - naLinha:C2}" : ""),
                };
                InfoVale.Text = naLinha < valor ? $"Saldo do vale: {disponivel:C2}. Complete o restante com outra forma." : "";
                CodigoVale.Clear();
                break;
            }
        }

        // Reached with null only in the voucher case where the balance is used up.
        if (linha == null) return;

        _linhas.Add(linha);
        Atualizar();

        // Once the sale is fully paid, focus jumps to confirm; otherwise the amount box is ready
        // for the next line with the new remainder.
        if (Falta == 0)
        {
            BotaoConfirmar.Focus();
        }
        else
        {
            // Fiado é um lançamento único; o resto da conta sai em outra forma.
            if (_forma == FormaPagamento.Fiado) Selecionar(FormaPagamento.Dinheiro, focar: false);
            Valor.Focus();
            Valor.SelectAll();
        }
    }

    // --- remover ---

    private void Remover(Linha? l)
    {
        if (l == null) return;
        _linhas.Remove(l);
        Erro(null);
        Atualizar();
        Valor.Focus();
        Valor.SelectAll();
    }

    private void RemoverLinha_Click(object sender, RoutedEventArgs e)
        => Remover((sender as FrameworkElement)?.Tag as Linha);

    private void Lista_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Delete or Key.Back)
        {
            e.Handled = true;
            Remover(Lista.SelectedItem as Linha);
        }
    }

    // Delete remove a linha selecionada ou, sem seleção, a última lançada.
    // Num campo de texto ou caixa de seleção o Delete continua apagando texto.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // Skips keys that were already handled, and skips text boxes and combo boxes so that
        // Delete still edits text there.
        if (e.Handled || e.Key != Key.Delete ||
            Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is System.Windows.Controls.ComboBox ||
            _linhas.Count == 0) return;

        e.Handled = true;
        // Without a selection, the most recently added line (index ^1) is removed.
        Remover(Lista.SelectedItem as Linha ?? _linhas[^1]);
    }

    // --- confirmar ---

    private void Confirmar_Click(object sender, RoutedEventArgs e) => Confirmar();

    internal void Confirmar()
    {
        // Confirming during a voucher lookup is ignored, so the result cannot miss the line still
        // being built.
        if (_ocupado) return;

        if (Falta > 0)
        {
            Erro($"Ainda faltam {Falta:C2}.");
            Valor.Focus();
            return;
        }
        if (_linhas.Count == 0 && _total > 0)
        {
            Erro("Adicione ao menos um pagamento.");
            return;
        }

        // Only the credit-account line carries a customer, so this customer, or null, goes into
        // the result.
        var fiado = _linhas.FirstOrDefault(l => l.Pagamento.Forma == FormaPagamento.Fiado);

        _resultado = new ResultadoPagamento(
            _linhas.Select(l => l.Pagamento).ToList(),
            fiado?.Cliente);

        Close();
    }

    /// <summary>Uma linha do pagamento lançado.</summary>
    public sealed class Linha
    {
        public required PagamentoNovo Pagamento { get; init; }
        public required string Nome { get; init; }
        public string Detalhe { get; init; } = "";
        public Cliente? Cliente { get; init; }

        public decimal Valor => Pagamento.Valor;

        /// <summary>
        /// Only cash lines give change: the amount received minus the amount applied, never below
        /// zero. A line without a received amount falls back to Valor and gives zero.
        /// </summary>
        public decimal Troco => Pagamento.Forma == FormaPagamento.Dinheiro
            ? decimal.Max(0, (Pagamento.ValorRecebido ?? Pagamento.Valor) - Pagamento.Valor)
            : 0;
    }
}
