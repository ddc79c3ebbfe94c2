/*
 * Builds a modal dialog layout in code: a header with the title and an optional subtitle, a
 * scrollable body that subclasses fill, and a footer with Cancel and a confirm button. Subclasses
 * add fields to Corpo through the factory helpers, then call Mostrar. Confirming runs SalvarAsync,
 * and only a save that completes sets DialogResult to true, which closes the dialog. While the
 * save runs, a busy flag blocks a second confirm and any close. The read helpers raise
 * RegraNegocioException for missing input; the confirm handler shows it and keeps the dialog open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Diálogo modal padronizado: cabeçalho + corpo com rolagem + barra de ações.</summary>
public abstract class FinanceiroJanela : Window
{
    /// <summary>
    /// Body panel that subclasses append to; it sits inside the ScrollViewer, so long forms scroll
    /// instead of growing the window.
    /// </summary>
    protected readonly StackPanel Corpo = new() { Margin = new Thickness(24, 4, 24, 12) };
    private readonly Button _ok;
    /// <summary>
    /// True only while SalvarAsync runs; ConfirmarAsync and the Closing handler both check it.
    /// </summary>
    private bool _ocupado;

    protected FinanceiroJanela(string titulo, string subtitulo, string textoOk, double comprimento = 540)
    {
        Style = (Style)FindResource("JanelaBase");
        Background = (Brush)FindResource("Cartao");
        Title = titulo; Width = comprimento; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Uses the app's active window, else the main window; CenterOwner needs an Owner to center
        // on.
        Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

        var cab = new StackPanel { Margin = new Thickness(24, 22, 24, 14) };
        cab.Children.Add(new TextBlock { Text = titulo, Style = (Style)FindResource("Titulo"), FontSize = 20 });
        if (!string.IsNullOrWhiteSpace(subtitulo))
            cab.Children.Add(new TextBlock { Text = subtitulo, Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        _ok = new Button { Content = textoOk, Style = (Style)FindResource("BotaoPrimario"), IsDefault = true, MinWidth = 140 };
        _ok.Click += async (_, _) => await ConfirmarAsync();
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };

        var rodape = new Border
        {
            Background = (Brush)FindResource("Fundo"), BorderBrush = (Brush)FindResource("Borda"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelar, _ok } }
        };

        // Header and footer are added before the ScrollViewer, so the ScrollViewer is the last
        // child and fills the remaining height.
        var raiz = new DockPanel();
        DockPanel.SetDock(cab, Dock.Top); DockPanel.SetDock(rodape, Dock.Bottom);
        raiz.Children.Add(cab);
        raiz.Children.Add(rodape);
        raiz.Children.Add(new ScrollViewer { Content = Corpo, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 220) });
        Content = raiz;

        // Refuses every close while saving, including Cancel, Escape and the title-bar button.
        Closing += (_, e) => { if (_ocupado) e.Cancel = true; };
    }

    private async Task ConfirmarAsync()
    {
        // Ignores a repeated click or Enter while a save is still pending.
        if (_ocupado) return;
        _ocupado = true; _ok.IsEnabled = false; Cursor = Cursors.Wait;
        try
        {
            await SalvarAsync();
            // Cleared before DialogResult, because setting DialogResult closes the window and the
            // Closing handler would otherwise cancel that close.
            _ocupado = false;
            DialogResult = true;
        }
        catch (Exception ex) { Dialogo.Erro(ex); }
        finally { _ocupado = false; _ok.IsEnabled = true; Cursor = null; }
    }

    protected abstract Task SalvarAsync();

    /// <summary>
    /// ShowDialog returns a nullable bool, so both null and false become false.
    /// </summary>
    protected bool Mostrar() => ShowDialog() == true;

    protected StackPanel Campo(string rotulo, FrameworkElement controle, double margem = 12)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, margem) };
        p.Children.Add(new TextBlock { Text = rotulo, Style = (Style)FindResource("Rotulo") });
        p.Children.Add(controle);
        return p;
    }

    protected static Grid Colunas(params FrameworkElement[] itens)
    {
        var g = new Grid();
        for (var i = 0; i < itens.Length; i++)
        {
            // Puts a fixed 12-pixel gap column between items, so item i lands in column i*2; three
            // items give star, 12, star, 12, star, with items in columns 0, 2 and 4.
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(itens[i], i * 2);
            g.Children.Add(itens[i]);
        }
        return g;
    }

    protected void Adicionar(UIElement e) => Corpo.Children.Add(e);

    protected static TextBox Texto(int max, string? valor = null) =>
        new() { MaxLength = max, Text = valor ?? "" };

    /// <summary>
    /// Shows the value with N2 in the current culture; LerValor parses it back through Numero.Ler.
    /// </summary>
    protected TextBox Valor(decimal? valor = null) =>
        new() { Style = (Style)FindResource("CampoNumero"), Text = valor?.ToString("N2") ?? "" };

    /// <summary>
    /// The date becomes midnight of that day; null leaves the picker empty.
    /// </summary>
    protected static DatePicker Data(DateOnly? d) => new() { SelectedDate = d?.ToDateTime(TimeOnly.MinValue) };

    protected static ComboBox Combo(System.Collections.IEnumerable itens, object? selecionado, string? exibir = null)
    {
        var c = new ComboBox { ItemsSource = itens, MaxDropDownHeight = 360 };
        if (exibir != null) c.DisplayMemberPath = exibir;
        c.SelectedItem = selecionado;
        return c;
    }

    protected TextBlock Nota(string texto, Brush? cor = null) =>
        new() { Text = texto, Style = (Style)FindResource("Subtitulo"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Foreground = cor ?? (Brush)FindResource("TextoSuave") };

    protected static decimal LerValor(TextBox t, string campo, bool obrigatorio = true)
    {
        // Blank text throws "Informe {campo}." when required; otherwise it reads as 0.
        if (string.IsNullOrWhiteSpace(t.Text)) return obrigatorio ? throw new Dominio.RegraNegocioException($"Informe {campo}.") : 0;
        return Numero.Ler(t.Text, campo);
    }

    /// <summary>
    /// Throws when no date is picked; the time part of the picked value is dropped.
    /// </summary>
    protected static DateOnly LerData(DatePicker d, string campo) =>
        DateOnly.FromDateTime(d.SelectedDate ?? throw new Dominio.RegraNegocioException($"Informe {campo}."));

    /// <summary>Primeira opção "(nenhum)" para as FKs opcionais.</summary>
    protected static List<object> ComNenhum<T>(IEnumerable<T> itens, string texto = "(nenhum)")
    {
        // The placeholder is always the first entry, ahead of the real items.
        var l = new List<object> { new OpcaoNenhuma(texto) };
        l.AddRange(itens.Cast<object>());
        return l;
    }

    // Enums viram itens "Valor|Nome" sem precisar de conversor OneWay no XAML.
    protected sealed record Opcao<T>(T Valor, string Nome)
    { public override string ToString() => Nome; }

    /// <summary>
    /// Nome mirrors Texto, so the placeholder still displays when a combo binds DisplayMemberPath
    /// to Nome.
    /// </summary>
    protected sealed record OpcaoNenhuma(string Texto)
    { public override string ToString() => Texto; public string Nome => Texto; }

    protected static ComboBox ComboEnum<T>(IEnumerable<T> valores, T selecionado, Func<T, string> nome)
    {
        var itens = valores.Select(v => new Opcao<T>(v, nome(v))).ToList();
        // Selects the item whose value equals selecionado, else the first item, or nothing when
        // the list is empty.
        return Combo(itens, itens.FirstOrDefault(i => EqualityComparer<T>.Default.Equals(i.Valor, selecionado)) ?? itens.FirstOrDefault());
    }

    /// <summary>Combo com todos os valores do enum pelo nome legível, começando em <paramref name="selecionado"/>.</summary>
    protected static ComboBox Enum<T>(T selecionado) where T : struct, System.Enum =>
        ComboEnum(System.Enum.GetValues<T>(), selecionado, v => v switch
        {
            // Known enum types get readable text from FinanceiroTextos; any other enum shows its
            // member name.
            NaturezaConta n => FinanceiroTextos.Natureza(n),
            GrupoDre g => FinanceiroTextos.Grupo(g),
            TipoContaFinanceira c => FinanceiroTextos.TipoConta(c),
            _ => v.ToString()
        });

    /// <summary>
    /// Falls back to padrao when nothing is selected or the selection is not an Opcao of the same
    /// T.
    /// </summary>
    protected static T LerEnum<T>(ComboBox c, T padrao) => c.SelectedItem is Opcao<T> o ? o.Valor : padrao;

    /// <summary>
    /// When no item matches, the current selection stays as it was.
    /// </summary>
    protected static void SelecionarEnum<T>(ComboBox c, T valor) =>
        c.SelectedItem = c.Items.OfType<Opcao<T>>().FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Valor, valor)) ?? c.SelectedItem;
}
