/*
 * Lists the pending abastecimentos in a modal dialog as checkable rows and returns the Ids chosen
 * for charging. Escolher builds the window, blocks on ShowDialog and then reads _resultado, which
 * only Confirmar sets, so any other way of closing returns null. Each Opcao wraps one
 * AbastecimentoPdv and raises PropertyChanged when Marcado flips. The constructor subscribes
 * AtualizarResumo to every item, so the footer count and total follow checkbox clicks, Space,
 * double-click and the mark-all button. Confirmar sends the checked items and falls back to the
 * selected row when none is checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>Escolher os abastecimentos a cobrar. Espaço marca/desmarca, Enter cobra os
/// marcados (ou, sem nenhum marcado, cobra o selecionado).</summary>
public sealed class PdvAbastecimentosWindow : PdvJanelaBase
{
    /// <summary>
    /// This list is the ListBox source and also the list that the summary and Confirmar scan, so
    /// the Ids come back in display order. Items are never added later, so the subscriptions made
    /// in the constructor cover all of them.
    /// </summary>
    private readonly List<Opcao> _opcoes;
    private readonly ListBox _lista;
    private readonly TextBlock _resumo;
    /// <summary>
    /// Stays null unless Confirmar succeeds, and the caller treats null as a cancel.
    /// </summary>
    private List<int>? _resultado;

    /// <summary>Os Ids escolhidos, ou <c>null</c> se cancelou.</summary>
    public static List<int>? Escolher(List<AbastecimentoPdv> lista)
    {
        var janela = new PdvAbastecimentosWindow(lista);
        janela.ShowDialog();
        return janela._resultado;
    }

    private PdvAbastecimentosWindow(List<AbastecimentoPdv> lista) : base("Abastecimentos pendentes", 700)
    {
        Height = 560;
        // Each entry becomes one Opcao, and every Opcao starts unchecked.
        _opcoes = lista.Select(a => new Opcao { A = a }).ToList();

        // Selection (single) is only the keyboard cursor; the marks live in Opcao.Marcado. The
        // checkbox is not focusable, so focus stays on the list item, and its IsChecked binding
        // writes back to Marcado when it is clicked.
        var listaUi = new ListBox
        {
            ItemsSource = _opcoes,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            SelectionMode = SelectionMode.Single,
            SelectedIndex = 0,
            // Como em PdvEscolhaWindow: sem barra horizontal, o texto quebra linha.
            ItemTemplate = (DataTemplate)XamlReader.Parse("""
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                  <DockPanel Margin="4,7">
                    <CheckBox DockPanel.Dock="Left" IsChecked="{Binding Marcado}" VerticalAlignment="Center" Margin="2,0,12,0" Focusable="False"/>
                    <TextBlock DockPanel.Dock="Right" Text="{Binding Total}" FontWeight="Bold" FontSize="15" VerticalAlignment="Center" Margin="12,0,4,0"/>
                    <StackPanel>
                      <TextBlock Text="{Binding Titulo}" FontWeight="SemiBold" TextWrapping="Wrap"/>
                      <TextBlock Text="{Binding Detalhe}" FontSize="12" Foreground="#667085" TextWrapping="Wrap"/>
                    </StackPanel>
                  </DockPanel>
                </DataTemplate>
                """),
        };
        // With horizontal scrolling disabled, items are held to the list width, so the wrapping
        // TextBlocks actually wrap. CanContentScroll false makes the list scroll by pixels instead
        // of by whole item.
        ScrollViewer.SetHorizontalScrollBarVisibility(listaUi, ScrollBarVisibility.Disabled);
        ScrollViewer.SetCanContentScroll(listaUi, false);
        _lista = listaUi;

        // The handler ignores which property changed. Marcado is the only settable one, because
        // the other properties are computed getters.
        foreach (var o in _opcoes) o.PropertyChanged += (_, _) => AtualizarResumo();
        _resumo = new TextBlock
        {
            Foreground = (System.Windows.Media.Brush)FindResource("TextoSuave"), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
        };

        listaUi.MouseDoubleClick += (_, _) => Alternar();
        listaUi.KeyDown += (_, e) =>
        {
            // Both keys are marked handled so the ListBox does not also act on them.
            if (e.Key == Key.Space) { Alternar(); e.Handled = true; }
            if (e.Key == Key.Enter) { Confirmar(); e.Handled = true; }
        };

        var botaoTodos = Botao("Marcar todos");
        botaoTodos.Click += (_, _) =>
        {
            // Um clique marca tudo; marcou tudo, o próximo clique desmarca.
            var marcar = _opcoes.Any(o => !o.Marcado);
            foreach (var o in _opcoes) o.Marcado = marcar;
        };
        var botaoOk = Botao("Cobrar selecionados", destaque: true);
        botaoOk.Click += (_, _) => Confirmar();

        var cabecalho = new StackPanel();
        Cabecalho("Abastecimentos pendentes", "Espaço marca/desmarca · Enter cobra os marcados (ou o selecionado).",
            cabecalho);

        // Whatever Rodape returns exposes a Child. That child is re-parented into a DockPanel,
        // docked right, and _resumo is added last so it fills the space to its left.
        var botoes = Rodape(botaoTodos, Botao("Cancelar (Esc)", false, true), botaoOk);
        // O resumo (quantos marcados e o total) fica na esquerda do rodapé, ao lado dos botões.
        var rodape = botoes.Child;
        var rodapeInterno = new DockPanel();
        DockPanel.SetDock(rodape, Dock.Right);
        botoes.Child = rodapeInterno;
        rodapeInterno.Children.Add(rodape);
        rodapeInterno.Children.Add(_resumo);
        var corpo = new DockPanel();
        // In a DockPanel the last child fills the remaining space, so the footer is added first
        // and docked at the bottom, leaving the rest to conteudo.
        DockPanel.SetDock(botoes, Dock.Bottom);
        corpo.Children.Add(botoes);

        var conteudo = new DockPanel { Margin = new Thickness(24, 20, 24, 14) };
        DockPanel.SetDock(cabecalho, Dock.Top);
        conteudo.Children.Add(cabecalho);
        conteudo.Children.Add(new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("Borda"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            Child = listaUi,
        });
        corpo.Children.Add(conteudo);

        Content = corpo;
        // Nothing is checked yet, so this sets the summary to empty text.
        AtualizarResumo();
        Loaded += (_, _) =>
            // Foco no item, não no ListBox: evita a mordida extra da rolagem em quem abriu a janela.
            { _lista.Focus(); (_lista.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus(); };
    }

    private void Alternar()
    {
        // Does nothing when no row is selected.
        if (_lista.SelectedItem is Opcao o) o.Marcado = !o.Marcado;
    }

    private void AtualizarResumo()
    {
        // Sums A.Total as pt-BR currency. For example, two checked items of 50 and 30.5 show "2
        // marcado(s) · R$ 80,50".
        var marcados = _opcoes.Where(o => o.Marcado).ToList();
        _resumo.Text = marcados.Count == 0
            ? ""
            : $"{marcados.Count} marcado(s) · {marcados.Sum(o => o.A.Total).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))}";
    }

    private void Confirmar()
    {
        var marcados = _opcoes.Where(o => o.Marcado).Select(o => o.A.Id).ToList();
        // The fallback applies only when nothing is checked: it sends just the selected row.
        if (marcados.Count == 0 && _lista.SelectedItem is Opcao o) marcados.Add(o.A.Id);
        // With nothing checked and nothing selected, the window stays open.
        if (marcados.Count == 0) return;
        _resultado = marcados;
        Close();
    }

    /// <summary>Um item da lista: o abastecimento pendente e se está marcado.</summary>
    public sealed class Opcao : ObservableObject
    {
        /// <summary>O abastecimento pendente.</summary>
        public required AbastecimentoPdv A { get; init; }

        private bool _marcado;
        /// <summary>
        /// SetProperty raises PropertyChanged only when the value really changes, so re-checking an
        /// already checked item does not refresh the summary.
        /// </summary>
        public bool Marcado { get => _marcado; set => SetProperty(ref _marcado, value); }

        /// <summary>Bico, bomba (se houver) e produto.</summary>
        public string Titulo
        {
            get
            {
                // Adds the pump only when Bomba is not null. For example, pump 2 gives " (bomba
                // 2)".
                var bomba = A.Bomba is { } b ? $" (bomba {b})" : "";
                return $"Bico {A.Bico}{bomba} · {A.Produto.Nome}";
            }
        }

        /// <summary>
        /// CriadoEm is always treated as UTC and converted to local time. Litros uses three
        /// decimals in pt-BR, so 12.5 shows "12,500". Placa and Frentista are added only when they
        /// have visible text.
        /// </summary>
        public string Detalhe =>
            $"{DateTime.SpecifyKind(A.CriadoEm, DateTimeKind.Utc).ToLocalTime():dd/MM HH:mm} · {A.Litros.ToString("0.000", CultureInfo.GetCultureInfo("pt-BR"))} L × {A.PrecoLitro.ToString("N3", CultureInfo.GetCultureInfo("pt-BR"))}"
            + (string.IsNullOrWhiteSpace(A.Placa) ? "" : " · placa " + A.Placa)
            + (string.IsNullOrWhiteSpace(A.Frentista) ? "" : " · " + A.Frentista);

        public string Total => A.Total.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    }
}
