/*
 * A modal picker that lists products with name, code, stock and sale price, and returns the one
 * the operator confirms. Escolher shows it over the main window and returns _escolhido. Confirmar
 * sets that from the list selection on double-click or Enter. Esc closes the window without
 * setting it, giving null. The first item is selected and focused on load, so the arrows and Enter
 * work at once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Lista clicável de produtos para escolher quando o código/descrição informado casa com mais de um.
/// Exibe os preços para o operador não vender o item errado.
/// </summary>
public class SelecionarProdutoWindow : Window
{
    private readonly ListBox _lista;
    private Produto? _escolhido;

    /// <summary>Pede ao operador para escolher um produto da lista. Cancelar ou Esc devolve null.</summary>
    public static Produto? Escolher(List<Produto> produtos)
    {
        var janela = new SelecionarProdutoWindow(produtos) { Owner = Application.Current.MainWindow };
        janela.ShowDialog();
        return janela._escolhido;
    }

    private SelecionarProdutoWindow(List<Produto> produtos)
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = "Escolha o produto";
        Width = 640;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The item template is parsed from a XAML string, which needs the presentation xmlns.
        // Run.Text binds two-way by default, so its bindings are set OneWay.
        var lista = new ListBox
        {
            ItemsSource = produtos,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n"
                + "  <DockPanel Margin=\"6,6\">\n"
                + "    <TextBlock DockPanel.Dock=\"Right\" Text=\"{Binding PrecoVenda, StringFormat=C2}\" FontWeight=\"SemiBold\" MinWidth=\"90\" Margin=\"12,0,0,0\"\n"
                + "               TextAlignment=\"Right\" VerticalAlignment=\"Center\"/>\n"
                + "    <StackPanel>\n"
                + "      <TextBlock Text=\"{Binding Nome}\" FontWeight=\"SemiBold\" TextWrapping=\"Wrap\"/>\n"
                + "      <TextBlock Foreground=\"#6B7280\" FontSize=\"12.5\" TextWrapping=\"Wrap\" Margin=\"0,1,0,0\">\n"
                + "        <Run Text=\"{Binding Codigo, Mode=OneWay}\"/><Run Text=\" · saldo \"/><Run Text=\"{Binding EstoqueAtual, StringFormat='0.###', Mode=OneWay}\"/>\n"
                + "      </TextBlock>\n"
                + "    </StackPanel>\n"
                + "  </DockPanel>\n"
                + "</DataTemplate>"),
            SelectedIndex = 0,
        };
        _lista = lista;
        // With horizontal scrolling off, names wrap to the list width. CanContentScroll false
        // scrolls by pixels instead of whole items, which suits wrapped items of varying height.
        ScrollViewer.SetHorizontalScrollBarVisibility(_lista, ScrollBarVisibility.Disabled);
        ScrollViewer.SetCanContentScroll(_lista, false);
        // A double-click anywhere in the list confirms whatever item is selected.
        _lista.MouseDoubleClick += (_, _) => Confirmar();
        // Enter is consumed after confirming, so it goes no further.
        _lista.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Confirmar(); e.Handled = true; } };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };

        var raiz = new DockPanel { Margin = new Thickness(18) };
        var orientacao = new TextBlock
        {
            Text = $"{produtos.Count} produtos encontrados — use as setas e Enter",
            Style = (Style)FindResource("Subtitulo"),
            Margin = new Thickness(4, 0, 0, 10),
        };
        DockPanel.SetDock(orientacao, Dock.Top);
        raiz.Children.Add(orientacao);
        raiz.Children.Add(new Border
        {
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            Child = _lista,
        });

        Content = raiz;
        Loaded += (_, _) =>
        {
            // The container for index 0 may not exist yet, hence the null check. Focusing it lets
            // the arrows start from the first item.
            _lista.Focus();
            (_lista.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
        };
    }

    private void Confirmar()
    {
        // With no item selected, such as in an empty list, the window stays open.
        _escolhido = _lista.SelectedItem as Produto;
        if (_escolhido is not null) Close();
    }
}
