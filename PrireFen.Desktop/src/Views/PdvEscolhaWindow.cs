using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace PrireFen.Desktop.Views;

/// <summary>Janela de escolha simples: lista + Enter confirma. Cancelar fecha sem nada.</summary>
public sealed class PdvEscolhaWindow : PdvJanelaBase
{
    private readonly ListBox _lista;
    private object? _escolhido;

    /// <summary>Mostra a janela e devolve o item escolhido (ou <c>null</c> se cancelou).</summary>
    public static T? Escolher<T>(string titulo, string subtitulo,
        IReadOnlyList<T> itens, System.Func<T, string> texto, System.Func<T, string>? direita = null)
        where T : class
    {
        // Each item is wrapped once with its display texts. With no `direita` function, the right
        // column gets an empty string rather than null.
        var janela = new PdvEscolhaWindow(titulo, subtitulo, itens.Select(i => new Opcao(i, texto(i), direita?.Invoke(i) ?? ""))
            .ToList());
        janela.ShowDialog();
        // `_escolhido` is set only in Confirmar, so closing by Esc, Cancel or the title bar
        // returns null.
        return janela._escolhido as T;
    }

    private PdvEscolhaWindow(string titulo, string subtitulo, List<Opcao> opcoes) : base(titulo, 600)
    {
        Height = 440;

        var lista = new ListBox
        {
            ItemsSource = opcoes,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = 0,
            // Sem barra horizontal: o texto longo quebra linha no próprio item.
            ItemTemplate = (DataTemplate)XamlReader.Parse("""
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                  <DockPanel Margin="6,8">
                    <TextBlock DockPanel.Dock="Right" Text="{Binding Direita}" FontWeight="SemiBold" Margin="12,0,0,0"/>
                    <TextBlock Text="{Binding Texto}" TextWrapping="Wrap"/>
                  </DockPanel>
                </DataTemplate>
                """),
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(lista, ScrollBarVisibility.Disabled);
        // Scrolls by pixel rather than by item, so tall wrapped items don't jump whole rows at a
        // time.
        ScrollViewer.SetCanContentScroll(lista, false);
        _lista = lista;
        lista.MouseDoubleClick += (_, _) => Confirmar();
        lista.KeyDown += (_, e) =>
        {
            // Marked handled so the Enter that confirms goes no further.
            if (e.Key == Key.Enter) { Confirmar(); e.Handled = true; }
        };

        var botaoOk = Botao("Escolher", destaque: true);
        botaoOk.Click += (_, _) => Confirmar();

        var cabecalho = new StackPanel();
        Cabecalho(titulo, subtitulo, cabecalho);

        var corpo = new DockPanel();
        var rodape = Rodape(Botao("Cancelar (Esc)", false, true), botaoOk);
        DockPanel.SetDock(rodape, Dock.Bottom);
        corpo.Children.Add(rodape);

        var conteudo = new DockPanel { Margin = new Thickness(24, 20, 24, 14) };
        DockPanel.SetDock(cabecalho, Dock.Top);
        conteudo.Children.Add(cabecalho);
        conteudo.Children.Add(new Border
        {
            BorderBrush = (System.Windows.Media.Brush)FindResource("Borda"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2),
            Child = lista,
        });
        corpo.Children.Add(conteudo);

        Content = corpo;

        Loaded += (_, _) =>
        {
            // Foco no item, não no ListBox: com o ListBox focado e seleção segura (a janela abre
            // na Loaded), a 1ª seta do teclado também pode cair no scroll de quem abriu.
            _lista.Focus();
            (_lista.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
        };
    }

    private void Confirmar()
    {
        // With nothing selected, for example an empty list, the window stays open and Enter or
        // double-click does nothing.
        if (_lista.SelectedItem is not Opcao o) return;
        _escolhido = o.Valor;
        Close();
    }

    /// <summary>Valor é o que volta; Texto/Direita é o que aparece.</summary>
    private sealed record Opcao(object Valor, string Texto, string Direita);
}
