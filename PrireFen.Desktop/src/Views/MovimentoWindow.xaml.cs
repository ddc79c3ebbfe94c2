/*
 * Records a manual stock movement (entry, exit or inventory adjustment) for a product that is
 * either passed in up front or found through a search box. Abrir shows the window modally and
 * returns _salvouAlgum to the caller. Choosing a type, choosing a product or typing a quantity all
 * lead to AtualizarLote and AtualizarPrevia, which reshape the panels and show the projected
 * balance from the product's loaded EstoqueAtual. Salvar validates inside Dialogo.Tentar, asks
 * about lot and expiry when needed, and hands the movement to EstoqueServico.Movimentar. It then
 * either closes the window or clears the form for the next entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Movimentação manual do estoque: entrada de mercadoria, saída avulsa (perda, consumo, doação)
/// ou ajuste de inventário (o saldo contado passa a ser o saldo). Funciona de duas maneiras: assim mesmo,
/// para várias movimentações seguidas ("Salvar e continuar" registra e continua);
/// ou com o produto já escolhido (botão Entrada/Saída na ficha do produto, que registra e volta).</summary>
public partial class MovimentoWindow : Window
{
    /// <summary>Abre e devolve se salvou algo. <paramref name="produtoId"/> pré-escolhe o produto (e fecha
    /// depois de registrar); sem ele, traz a busca e mantém a janela aberta para o próximo lançamento.</summary>
    public static bool Abrir(int? produtoId, TipoMovimento tipo)
    {
        // Owner ties the dialog to the application's main window.
        var janela = new MovimentoWindow(produtoId, tipo) { Owner = Application.Current.MainWindow };
        janela.ShowDialog();
        // This is set on the first successful save and never reset, so in continue mode the caller
        // gets true if any of several movements was saved.
        return janela._salvouAlgum;
    }

    /// <summary>
    /// Fixed once in the constructor. When true, search and "save and continue" are hidden, so each
    /// save closes the window.
    /// </summary>
    private readonly bool _produtoFixo;
    private readonly ProdutoServico _produtos = new();
    /// <summary>
    /// Snapshot taken when the product is chosen. Its EstoqueAtual feeds the preview and is not
    /// re-read after a save.
    /// </summary>
    private Produto? _produto;
    private bool _salvouAlgum;

    private MovimentoWindow(int? produtoId, TipoMovimento tipo)
    {
        InitializeComponent();
        // Ctrl+Enter saves and closes, like the plain Save button.
        InputBindings.Add(new KeyBinding(new RelayAcao(() => Salvar(false)), Key.Enter, ModifierKeys.Control));

        (tipo switch { TipoMovimento.Saida => TipoSaida, TipoMovimento.Ajuste => TipoAjuste, _ => TipoEntrada })
            .IsChecked = true;

        _produtoFixo = produtoId.HasValue;
        if (_produtoFixo)
        {
            PainelBusca.Visibility = Visibility.Collapsed;
            BotaoContinuar.Visibility = Visibility.Collapsed;
            DefinirProduto(_produtos.Obter(produtoId!.Value));
            Loaded += (_, _) => Quantidade.Focus();
        }
        else
        {
            Loaded += (_, _) => Busca.Focus();
        }
    }

    private TipoMovimento Tipo => TipoSaida.IsChecked == true ? TipoMovimento.Saida
        : TipoAjuste.IsChecked == true ? TipoMovimento.Ajuste : TipoMovimento.Entrada;

    private void Tipo_Checked(object sender, RoutedEventArgs e)
    {
        if (RotuloQuantidade == null) return;   // o primeiro Checked dispara durante o InitializeComponent
        var entrada = Tipo == TipoMovimento.Entrada;
        // The cost panel becomes Hidden rather than Collapsed, so it keeps its space and the
        // layout does not jump between types, while the hint collapses.
        PainelCusto.Visibility = entrada ? Visibility.Visible : Visibility.Hidden;
        DicaCusto.Visibility = entrada ? Visibility.Visible : Visibility.Collapsed;
        AtualizarLote();
        RotuloQuantidade.Text = Tipo == TipoMovimento.Ajuste ? "SALDO CONTADO (NOVO SALDO) *" : "QUANTIDADE *";
        Title = Tipo switch { TipoMovimento.Saida => "Saída de estoque", TipoMovimento.Ajuste => "Ajuste de estoque (inventário)", _ => "Entrada de mercadoria" };
        AtualizarPrevia();
    }

    // ---------- busca / escolha do produto ----------

    private void Busca_KeyDown(object sender, KeyEventArgs e)
    {
        // Down arrow moves focus into the result list and selects its first item, so the keyboard
        // can pick a product.
        if (e.Key == Key.Down && Resultados.Items.Count > 0)
        {
            Resultados.Focus();
            Resultados.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && !string.IsNullOrWhiteSpace(Busca.Text))
        {
            e.Handled = true;
            IReadOnlyList<Produto> lista = Array.Empty<Produto>();
            // The search is capped at 30 products. If Tentar returns false, the key press ends
            // with the form unchanged.
            if (!Dialogo.Tentar(() => lista = LocalizadorProduto.Localizar(Busca.Text, UsoLeitura.Estoque, 30).Lista))
                return;
            // A single match is taken at once and focus jumps to the quantity, skipping the list.
            if (lista.Count == 1)
            {
                DefinirProduto(lista[0]);
                Quantidade.Focus();
            }
            else if (lista.Count == 0)
            {
                Resultados.Visibility = Visibility.Collapsed;
                Status.Text = "";
                Dialogo.Info("Nenhum produto encontrado.");
            }
            else { Resultados.ItemsSource = lista; Resultados.Visibility = Visibility.Visible; }
        }
    }

    private void Resultados_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Resultados_Escolher(sender, e); e.Handled = true; }
    }

    private void Resultados_Escolher(object sender, RoutedEventArgs e)
    {
        // Enter or a pick with nothing selected does nothing.
        if (Resultados.SelectedItem is not Produto p) return;
        Resultados.Visibility = Visibility.Collapsed;
        DefinirProduto(p);
        Quantidade.Focus();
    }

    private void DefinirProduto(Produto? p)
    {
        _produto = p;
        CartaoProduto.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        if (p == null) return;
        ProdutoNome.Text = p.Nome;
        ProdutoInfo.Text = "Código " + p.Codigo + (p.CodigoBarras == null ? "" : " · EAN " + p.CodigoBarras)
            + " · custo atual R$ " + Numero.Moeda(p.PrecoCusto);
        SaldoAtual.Text = Numero.Qtd(p.EstoqueAtual) + " " + p.Unidade;
        // In search mode the box shows the chosen name; in fixed mode the box is hidden anyway.
        if (!_produtoFixo) Busca.Text = p.Nome;
        AtualizarLote();
        AtualizarPrevia();
    }

    /// <summary>Entrada de um produto que controla lote: pede o lote e a validade.</summary>
    private bool PedeLote => _produto is { ControlaLote: true } && Tipo == TipoMovimento.Entrada;

    private void AtualizarLote()
    {
        // Guards calls made before the named elements exist, as with the first Checked during
        // InitializeComponent.
        if (PainelLote == null) return;
        PainelLote.Visibility = PedeLote ? Visibility.Visible : Visibility.Collapsed;
        if (!PedeLote) return;
        decimal semLote = 0;
        // If this lookup fails, semLote stays 0 and the sentence about unlotted stock is simply
        // left out.
        try { semLote = new ControleEstoqueServico().SaldoSemLote(_produto!.Id); }
        catch { /* aviso complementar; se falhar, a entrada segue sem ele */ }
        InfoLote.Text = "Este produto controla lote e validade: informe o lote e a validade impressos na embalagem"
            + " (um lote que já existe soma ao saldo dele)."
            + (semLote > 0 ? $" Hoje há {Numero.Qtd(semLote)} {_produto!.Unidade} sem lote identificado." : "");
    }

    private void Quantidade_TextChanged(object sender, TextChangedEventArgs e) => AtualizarPrevia();

    private void AtualizarPrevia()
    {
        if (Previa == null) return;
        // The blank check clears the preview for an empty field even if TentarLer accepts it.
        if (_produto == null || !Numero.TentarLer(Quantidade.Text, out var q) || string.IsNullOrWhiteSpace(Quantidade.Text))
        { Previa.Text = ""; return; }
        // Entry adds and exit subtracts; an adjustment makes the typed count the balance. Example:
        // stock 10, exit 12 gives -2, shown with the "Perigo" brush; adjustment 7 gives 7.
        var novo = Tipo switch
        {
            TipoMovimento.Entrada => _produto.EstoqueAtual + q,
            TipoMovimento.Saida => _produto.EstoqueAtual - q,
            _ => q
        };
        Previa.Text = "Saldo após a operação: " + Numero.Qtd(novo) + " " + _produto.Unidade;
        Previa.Foreground = (Brush)FindResource(novo < 0 ? "Perigo" : "TextoSuave");
    }

    // ---------- salvar ----------

    private void Salvar_Click(object sender, RoutedEventArgs e) => Salvar(false);
    private void SalvarContinuar_Click(object sender, RoutedEventArgs e) => Salvar(true);

    private void Salvar(bool continuar)
    {
        // Declining a confirmation returns from the lambda without throwing, so Tentar still
        // reports success. The salvou flag tells a real save apart from that case.
        var salvou = false;
        if (!Dialogo.Tentar(() =>
        {
            if (_produto == null)
                throw new RegraNegocioException("Escolha o produto.");
            // Parsing comes first and the blank check second, so a blank quantity is refused even
            // if Ler accepts it.
            var q = Numero.Ler(Quantidade.Text, "Quantidade");
            if (string.IsNullOrWhiteSpace(Quantidade.Text))
                throw new RegraNegocioException("Informe a quantidade.");
            // Cost applies only to entries; a blank field sends null.
            decimal? custo = Tipo == TipoMovimento.Entrada && !string.IsNullOrWhiteSpace(Custo.Text)
                ? Numero.Ler(Custo.Text, "Custo unitário") : null;

            // Lote (mercadoria entrando): só valida o preenchimento — quem grava é o serviço do estoque.
            string? lote = null;
            DateOnly? validade = null;
            // Lot rules: validity without a lot is refused, no lot at all needs confirmation, and
            // a lot without validity needs confirmation.
            if (PedeLote)
            {
                lote = string.IsNullOrWhiteSpace(Lote.Text) ? null : Lote.Text.Trim();
                validade = Validade.SelectedDate is { } dv ? DateOnly.FromDateTime(dv) : null;
                if (lote is null)
                {
                    if (validade is not null)
                        throw new RegraNegocioException("Informe o número do lote junto com a validade.");
                    if (!Dialogo.Confirmar($"{Numero.Qtd(q)} {_produto.Unidade} ficarão sem lote: fora do controle de validade.\n\nDar entrada sem lote mesmo assim?"))
                        return;
                }
                else if (validade is null && !Dialogo.Confirmar("Lote sem data de validade. Ele será o último a sair. Continuar?"))
                    return;
            }

            // The session user and the "Desktop" origin go along with the movement; the lot and
            // validity stay null unless PedeLote.
            new EstoqueServico().Movimentar(_produto.Id, Tipo, q, custo, Documento.Text, Observacao.Text,
                Sessao.UsuarioId, "Desktop", lote, validade);
            salvou = true;
        }) || !salvou)
            return;

        _salvouAlgum = true;
        // Saving without continuing ends here. Otherwise the form is reset for another movement of
        // the same type.
        if (!continuar) { Close(); return; }

        // Uses the raw quantity text, so it has to run before the fields are cleared below.
        Status.Text = $"✓ {TipoMovimentoTexto.Nome(Tipo)} de {Quantidade.Text} {_produto!.Unidade} — {_produto.Nome} registrada.";
        // Clearing the product makes the next save demand a new choice.
        _produto = null;
        CartaoProduto.Visibility = Visibility.Collapsed;
        Busca.Clear();
        Quantidade.Clear();
        Custo.Clear();
        Lote.Clear();
        Validade.SelectedDate = null;
        // The lot panel is hidden directly because AtualizarLote is not called after the product
        // is cleared.
        PainelLote.Visibility = Visibility.Collapsed;
        Busca.Focus();
    }
}
