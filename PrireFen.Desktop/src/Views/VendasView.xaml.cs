/*
 * Code-behind for the sales screen. It keeps one view model subscription at a time, moves keyboard
 * focus to the search or opening field, marks the payment button and panel that match the view
 * model's Forma, and rearranges the payment area when the control's height crosses a threshold.
 * The view binds on load and on DataContext change and unbinds on unload, and every rebind first
 * detaches the previous view model's handlers. Function keys are handled only while the register
 * is open, and the shortcut popup is rebuilt from ListaAtalhos each time it opens, so its rows
 * follow the active modules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PrireFen.Desktop.ViewModels;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public partial class VendasView : UserControl
{
    /// <summary>
    /// The view model whose events are currently subscribed; null after unload, so Vincular knows
    /// whether there is anything to detach.
    /// </summary>
    private VendasViewModel? _vm;

    /// <summary>
    /// Altura abaixo da qual a área de pagamento passa para o arranjo baixo.
    /// </summary>
    private const double AlturaDePainelBaixa = 550;

    /// <summary>
    /// Arrangement currently applied; it starts false, so ArrumarPagamento moves elements only on
    /// the first switch to the low arrangement.
    /// </summary>
    private bool _baixa;

    public VendasView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // DataContextChanged may already have bound this view model, and rebinding it would
            // subscribe twice; after an unload _vm is null, so a later load rebinds.
            if (!ReferenceEquals(_vm, DataContext)) Vincular(DataContext as VendasViewModel);
            FocarBusca();
        };
        // Detaching on unload stops the view model from reaching this view through its events.
        Unloaded += (_, _) => Vincular(null);
        DataContextChanged += (_, e) => Vincular(e.NewValue as VendasViewModel);
        PreviewKeyDown += AoTeclar;
        // A height of 500 gives the low arrangement and 600 the tall one; further sizes on the
        // same side are ignored inside ArrumarPagamento.
        SizeChanged += (_, e) => ArrumarPagamento(e.NewSize.Height < AlturaDePainelBaixa);
    }

    /// <summary>
    /// Acerta a área de pagamento ao tamanho da janela.
    /// </summary>
    private void ArrumarPagamento(bool baixa)
    {
        // Skipping when nothing changes keeps the rows from being inserted into a panel that
        // already holds them.
        if (_baixa == baixa) return;
        _baixa = baixa;

        (baixa ? CorpoPagamento : RodapePagamento).Children.Remove(LinhaValores);
        (baixa ? CorpoPagamento : RodapePagamento).Children.Remove(LinhaTroco);

        // The rows go to the top of the footer in the low arrangement, or just before
        // RotuloCliente in the body in the tall one.
        var atual = baixa ? RodapePagamento : CorpoPagamento;
        var entraEm = baixa ? 0 : atual.Children.IndexOf(RotuloCliente);
        // LinhaTroco goes in first and LinhaValores at the same index after it, so LinhaValores
        // ends up above LinhaTroco.
        atual.Children.Insert(entraEm, LinhaTroco);
        atual.Children.Insert(entraEm, LinhaValores);
        LinhaValores.Margin = baixa ? new Thickness(0, 0, 0, 4) : new Thickness(0, 4, 0, 0);
        LinhaTroco.Margin = baixa ? new Thickness(0, 0, 0, 8) : new Thickness(0, 12, 0, 0);

        // In the low arrangement, discard sits in row 0, column 1, beside the multi-payment
        // button, each one column wide, with shorter labels. In the tall arrangement it moves to
        // row 1 across both columns.
        Grid.SetRow(BotaoDescartar, !baixa ? 1 : 0);
        Grid.SetColumn(BotaoDescartar, baixa ? 1 : 0);
        Grid.SetColumnSpan(BotaoDescartar, baixa ? 1 : 2);
        Grid.SetColumnSpan(BotaoVarias, baixa ? 1 : 2);
        TextoVarias.Text = baixa ? "Várias formas" : "Várias formas de pagamento";
        TextoDescartar.Text = baixa ? "Descartar" : "Descartar venda";
        if (baixa)
        {
            BotaoDescartar.Margin = new(8, 6, 0, 0);
        }
        else
        {
            // ClearValue restores the margin from markup or style rather than setting a new one.
            BotaoDescartar.ClearValue(MarginProperty);
        }
    }

    /// <summary>
    /// Vincula a tela ao ViewModel, desligando o anterior.
    /// </summary>
    private void Vincular(VendasViewModel? novo)
    {
        // Unsubscribing first keeps a replaced view model from still calling into this view.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= AoMudar;
            _vm.FocoBusca -= FocarBusca;
        }
        _vm = novo;
        if (_vm is not null)
        {
            _vm.PropertyChanged += AoMudar;
            _vm.FocoBusca += FocarBusca;
            // Assigned rather than added, so each bind replaces the callback. It focuses the
            // description field while that is empty, otherwise the value field.
            _vm.FocoAvulso = () => Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                (string.IsNullOrEmpty(_vm?.AvulsoDescricao) ? CampoAvulsoDescricao : CampoAvulsoValor).Focus());
        }
        // Syncs the form buttons to the new view model's Forma; returns at once when unbound.
        MarcarForma();
    }

    /// <summary>
    /// Põe o campo na mão ao caixa assim que a tela aparece.
    /// </summary>
    private void FocarBusca()
    {
        // Queued at Input priority, so pending higher-priority dispatcher work runs before focus
        // moves.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Outra janela ativa é dona do foco; a tela não o rouba dela.
            if (!IsLoaded) return;
            var janela = Window.GetWindow(this);
            if (janela is null) return;
            if (Application.Current.Windows.OfType<Window>().Any(w => w != janela && w.IsActive)) return;

            // Com o caixa aberto o foco vai para a busca; fechado, para o campo de abertura.
            if (_vm?.CaixaAberto == true) CampoBusca.Focus();
            else CampoAbertura.Focus();
        });
    }

    private void AoMudar(object? sender, PropertyChangedEventArgs e)
    {
        // A new Forma re-marks the button; a finished sale or a register opening or closing sends
        // focus back.
        if (e.PropertyName == nameof(VendasViewModel.Forma)) MarcarForma();
        if (e.PropertyName is nameof(VendasViewModel.UltimaVenda) or nameof(VendasViewModel.CaixaAberto)) FocarBusca();
    }

    private void MarcarForma()
    {
        if (_vm is null) return;
        // Any value without its own case, Dinheiro included, selects FDinheiro.
        var botao = _vm.Forma switch
        {
            FormaPagamento.Debito => FDebito,
            FormaPagamento.Credito => FCredito,
            FormaPagamento.Pix => FPix,
            FormaPagamento.Fiado => FFiado,
            FormaPagamento.ValeTroca => FVale,
            _ => FDinheiro,
        };
        botao.IsChecked = true;
        // Scroll target is the form's detail panel where one exists; otherwise it is the button
        // itself.
        var alvo = _vm.Forma switch
        {
            FormaPagamento.Fiado => (FrameworkElement)PainelFiado,
            FormaPagamento.Debito or FormaPagamento.Credito => PainelCartao,
            FormaPagamento.Pix => PainelPix,
            FormaPagamento.ValeTroca => PainelVale,
            _ => botao,
        };
        // Runs only once loaded, and is queued at Loaded priority so it follows pending
        // higher-priority work.
        if (IsLoaded) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => alvo.BringIntoView());
    }

    /// <summary>
    /// F1 mostra ou esconde os atalhos; F2 devolve o foco ao campo do código; F3 vai à comanda.
    /// </summary>
    private void AoTeclar(object sender, KeyEventArgs e)
    {
        // With the register closed, no shortcut is handled and keys reach their controls normally.
        if (_vm?.CaixaAberto != true) return;
        switch (e.Key)
        {
            case Key.F1: AlternarAtalhos(); e.Handled = true; break;
            // Selecting all lets the next typed code replace the previous text.
            case Key.F2: CampoBusca.Focus(); CampoBusca.SelectAll(); e.Handled = true; break;
            // F3 leva ao campo da comanda — só com o módulo ligado.
            case Key.F3 when _vm.ComandasAtivas: CampoComanda.Focus(); CampoComanda.SelectAll(); e.Handled = true; break;
        }
    }

    private void Atalhos_Click(object sender, RoutedEventArgs e) => AlternarAtalhos();

    /// <summary>
    /// Os atalhos do caixa, nas mesmas combinações do tratamento de teclas.
    /// Rótulos e textos ficam variáveis: o Posto acrescenta o seu (F5) e a lista acompanha.
    /// </summary>
    internal IReadOnlyList<(string Tecla, string Acao)> ListaAtalhos()
    {
        // Conditional rows are added only when their flag is true on the bound view model. With no
        // view model bound, none of them appear.
        var itens = new List<(string, string)>
        {
            ("Código + Enter", "Lança o produto (leitor ou digitado)"),
            ("3*código", "Lança 3 unidades"),
            ("0,350*código", "Lança por peso"),
            ("+  /  −", "Aumenta ou diminui a quantidade do item"),
            ("Del", "Cancela o item selecionado"),
            ("F2", "Volta para o campo do código"),
        };
        if (_vm?.ComandasAtivas ?? false) itens.Add(("F3", "Busca comanda ou pedido"));
        itens.Add(("F4", "Dinheiro"));
        itens.Add(("F6", "Débito"));
        itens.Add(("F7", "Crédito"));
        itens.Add(("F8", "Pix"));
        itens.Add(("F9", "Fiado"));
        itens.Add(("F11", "Vale-troca"));
        itens.Add(("F12", "Várias formas de pagamento"));
        itens.Add(("Enter no valor recebido", "Finaliza e mostra o troco"));
        itens.Add(("F10", "Finaliza a venda"));
        if (_vm?.PostoAtivo ?? false) itens.Add(("F5", "Abastecimentos pendentes"));
        itens.Add(("Ctrl+T", "Devolução ou troca"));
        if (_vm?.TemCancelas ?? false) itens.Add(("Ctrl+L", "Cancelas"));
        itens.Add(("F1", "Mostra ou esconde esta lista"));
        return itens;
    }

    private void AlternarAtalhos()
    {
        // A second press closes the popup. Opening it rebuilds the content, so module flags are
        // read again.
        if (PopupAtalhos.IsOpen)
        {
            PopupAtalhos.IsOpen = false;
            return;
        }

        // Two columns: the key column sizes to its text and the description takes the remaining
        // width.
        var linhas = new Grid { Margin = new(18, 14, 18, 16) };
        linhas.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        linhas.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        var titulo = new TextBlock
        {
            Text = "Atalhos do caixa",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Margin = new(0, 0, 0, 10),
        };
        Grid.SetColumnSpan(titulo, 2);
        linhas.RowDefinitions.Add(new() { Height = GridLength.Auto });
        linhas.Children.Add(titulo);

        foreach (var (tecla, acao) in ListaAtalhos())
        {
            // The index is taken before adding, so row 0 holds the title and the first shortcut
            // lands in row 1.
            var linha = linhas.RowDefinitions.Count;
            linhas.RowDefinitions.Add(new() { Height = GridLength.Auto });

            var nome = new TextBlock
            {
                Text = tecla,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new("Consolas, Segoe UI"),
                Margin = new(0, 3, 18, 3),
            };
            var descricao = new TextBlock { Text = acao, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Margin = new(0, 3, 0, 3) };
            Grid.SetRow(nome, linha);
            Grid.SetRow(descricao, linha);
            Grid.SetColumn(descricao, 1);
            linhas.Children.Add(nome);
            linhas.Children.Add(descricao);
        }

        // FindResource throws if "Borda" cannot be resolved. MaxHeight with automatic scrolling
        // keeps a long list inside the popup.
        PopupAtalhos.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new(1),
            CornerRadius = new(10),
            Margin = new(0, 4, 8, 8),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.22 },
            Child = new ScrollViewer { MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = linhas },
        };
        PopupAtalhos.IsOpen = true;
    }

    /// <summary>
    /// Keys on the grid act on the selected item through view model commands; setting Handled stops
    /// the grid from also processing them.
    /// </summary>
    private void Grade_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            _vm?.RemoverCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Both the numeric keypad and main keyboard plus keys count, and likewise for minus below.
        if (e.Key is Key.Add or Key.OemPlus)
        {
            _vm?.MaisCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Subtract or Key.OemMinus)
        {
            _vm?.MenosCommand.Execute(null);
            e.Handled = true;
        }
    }
}
