using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PrireFen.Desktop;

/// <summary>
/// Responsividade da interface: a janela principal acompanha o monitor
/// — cada coluna da grade de dados traz o tamanho mínimo de que precisa e
/// esconde-se quando perde a largura, para que cabeçalho e células não se
/// embaralhem e o conteúdo reflua.
/// </summary>
public static class Responsivo
{
    private static DependencyProperty Anexa<T>(string nome, T padrao, PropertyChangedCallback? mudou = null)
        => DependencyProperty.RegisterAttached(nome, typeof(T), typeof(Responsivo), new PropertyMetadata(padrao, mudou));

    /// <summary>Área de trabalho em que a janela se encaixa (sem a barra de
    /// tarefas). Solta para que o ajuste se faça &#8212; e se prove &#8212; sem
    /// depender do monitor onde o teste roda.</summary>
    public static Func<Size> AreaUtil { get; internal set; } = () =>
        new Size(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);

    /// <summary>A janela não pode abrir maior do que a área útil do monitor.</summary>
    public static readonly DependencyProperty CaberNaTelaProperty =
        Anexa<bool>("CaberNaTela", false, (d, e) =>
        {
            if (d is not Window w) return;
            // Removing before adding keeps a repeated true from attaching twice. False only
            // detaches.
            w.SourceInitialized -= Janela_SourceInitialized;
            if (e.NewValue is bool b && b) w.SourceInitialized += Janela_SourceInitialized;
        });

    public static bool GetCaberNaTela(DependencyObject o) => (bool)o.GetValue(CaberNaTelaProperty);
    public static void SetCaberNaTela(DependencyObject o, bool v) => o.SetValue(CaberNaTelaProperty, v);

    private static void Janela_SourceInitialized(object? sender, EventArgs e)
        => Encaixar((Window)sender!);

    internal static void Encaixar(Window w)
    {
        // Borderless and maximized windows are left at their own size.
        if (w.WindowStyle == WindowStyle.None || w.WindowState == WindowState.Maximized)
        {
            return;
        }

        var area = AreaUtil();
        // MinWidth wins over Width in WPF, so it is lowered first. Otherwise MinWidth 1400 on a
        // 1366 area would undo the clamp.
        w.MinWidth = Math.Min(w.MinWidth, area.Width);
        w.MinHeight = Math.Min(w.MinHeight, area.Height);
        // An automatic width (NaN) fails this comparison and is left alone.
        if (w.Width > area.Width)
        {
            w.Width = area.Width;
        }

        if (w.Height > area.Height)
        {
            w.Height = area.Height;
        }

        // A largura do conteúdo de uma janela de tamanho automático não é teto:
        // o conteúdo rola na horizontal e a janela cresce uns poucos pixels além
        // do monitor &#8212; a barra de largura entra por ali. Uma janela de tamanho
        // travado &#8212; e toda janela fora do conteúdo, cujo tamanho é seu ajuste &#8212; é
        // que tem de encaixar.
        if (w.SizeToContent == SizeToContent.Manual || w.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
        {
            w.MaxWidth = Math.Min(w.MaxWidth, area.Width);
            w.MaxHeight = Math.Min(w.MaxHeight, area.Height);
        }
    }

    /// <summary>Pede nova medição à <see cref="RolagemPagina"/> que abriga o elemento.</summary>
    private static readonly PropertyChangedCallback RemedirRolagem = (d, _) =>
    {
        // Only the nearest RolagemPagina above is re-measured; an element outside any does
        // nothing.
        for (var p = VisualTreeHelper.GetParent(d); p is not null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is RolagemPagina r)
            {
                r.InvalidateMeasure();
                break;
            }
        }
    };

    /// <summary>Altura mínima da página dentro da Rolagem &#8212; o suficiente para
    /// que o conteúdo caiba com o gabarito no pé.</summary>
    public static readonly DependencyProperty AlturaMinimaProperty =
        Anexa<double>("AlturaMinima", 0d, RemedirRolagem);

    /// <summary>
    /// Set only while a grid on the page is stacked; cleared when it unstacks.
    /// </summary>
    private static readonly DependencyProperty AlturaEmpilhadaPaginaProperty =
        Anexa<double>("AlturaEmpilhadaPagina", 0d, RemedirRolagem);

    /// <summary>Liga a medição das ScrollViewer da página: a altura que lhes
    /// falta entra na altura que a página recebe dentro da Rolagem.</summary>
    public static readonly DependencyProperty CaberRolagensProperty =
        Anexa<bool>("CaberRolagens", false, (d, e) =>
        {
            if (d is FrameworkElement fr && e.NewValue is bool b && b)
            {
                // Runs on every size change, so ScrollViewers that appear later are picked up.
                fr.SizeChanged += (_, _) => LigarRolagens(fr);
            }
        });

    public static bool GetCaberRolagens(DependencyObject o) => (bool)o.GetValue(CaberRolagensProperty);
    public static void SetCaberRolagens(DependencyObject o, bool v) => o.SetValue(CaberRolagensProperty, v);

    private static readonly DependencyProperty AlturaRolagensProperty =
        Anexa<double>("AlturaRolagens", 0d, RemedirRolagem);

    private static readonly DependencyProperty RolagensProperty = Anexa<List<ScrollViewer>?>("Rolagens", null);

    private static readonly DependencyProperty MedidaPendenteProperty = Anexa<bool>("MedidaPendente", false);

    private static bool _registrado;

    /// <summary>Liga, uma vez para todo o app, o esconder das colunas das grades
    /// e as dicas dos textos abreviados.</summary>
    public static void Registrar()
    {
        // Class handlers apply to every instance of the type; a second registration would run each
        // handler twice.
        if (_registrado) return;
        _registrado = true;

        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((s, e) =>
            {
                if (s is not DataGrid g || !e.WidthChanged) return;
                bool mudou = false;
                foreach (DataGridColumn coluna in g.Columns)
                {
                    double limiar = GetOcultarAbaixo(coluna);
                    // A threshold of 0 or less means the column never hides.
                    if (limiar <= 0) continue;
                    // Strictly less: with threshold 600, width 599 hides the column and 600 shows
                    // it.
                    var visibilidade = g.ActualWidth < limiar ? Visibility.Collapsed : Visibility.Visible;
                    mudou |= coluna.Visibility != visibilidade;
                    coluna.Visibility = visibilidade;
                }
                if (mudou && g.Columns.Any(c => c.Width.IsStar))
                {
                    // Deferred to Loaded priority so the shares are recomputed after the
                    // visibility change has been laid out. This only happens when a visibility
                    // actually changed and some column is star-sized.
                    g.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => RepartirEstrela(g));
                }
            }));

        EventManager.RegisterClassHandler(typeof(TextBlock), Mouse.MouseEnterEvent,
            new MouseEventHandler((s, _) =>
            {
                if (s is TextBlock t) DarDica(t, t);
            }));

        EventManager.RegisterClassHandler(typeof(ComboBox), Mouse.MouseEnterEvent,
            new MouseEventHandler((s, _) =>
            {
                if (s is ComboBox caixa
                    && caixa.Template?.FindName("Conteudo", caixa) is ContentPresenter conteudo
                    && VisualTreeHelper.GetChildrenCount(conteudo) > 0
                    && VisualTreeHelper.GetChild(conteudo, 0) is TextBlock t)
                {
                    DarDica(caixa, t);
                }
            }));
    }

    private static void LigarRolagens(FrameworkElement pagina)
    {
        if (pagina.GetValue(RolagensProperty) is not List<ScrollViewer> lista)
        {
            lista = new List<ScrollViewer>();
            pagina.SetValue(RolagensProperty, lista);
        }

        // Uma Rolagem dentro de outra rola junto da de fora: só as de fora contam.
        var novas = new List<ScrollViewer>();
        void Medir(DependencyObject o)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var f = VisualTreeHelper.GetChild(o, i);
                // A nested RolagemPagina and everything below it is skipped.
                if (f is RolagemPagina) continue;
                // Only a ScrollViewer outside any template, with free height, no MaxHeight and
                // automatic vertical bar counts. Its subtree is not scanned, so ScrollViewers
                // nested inside it are left out.
                if (f is ScrollViewer { TemplatedParent: null, MaxHeight: double.PositiveInfinity } sv
                    && double.IsNaN(sv.Height) && sv.VerticalScrollBarVisibility == ScrollBarVisibility.Auto)
                {
                    // The page is scanned again on every SizeChanged, so Contains stops a known
                    // ScrollViewer from being subscribed twice.
                    if (!lista.Contains(sv)) novas.Add(sv);
                    continue;
                }
                Medir(f);
            }
        }
        Medir(pagina);
        lista.AddRange(novas);

        foreach (var sv in novas)
        {
            // Só as mudanças de altura da própria Rolagem pedem nova conta.
            sv.ScrollChanged += (_, e) =>
            {
                // ScrollChanged bubbles up from inner ScrollViewers; only this one's own events
                // count.
                if (!ReferenceEquals(e.OriginalSource, sv)) return;
                // Offset and horizontal changes are ignored; only a change in content or viewport
                // height alters the result.
                if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0) return;
                AgendarRolagens(pagina);
            };
            sv.IsVisibleChanged += (_, _) => AgendarRolagens(pagina);
        }
        if (novas.Count > 0) AgendarRolagens(pagina);
    }

    private static void AgendarRolagens(FrameworkElement pagina)
    {
        // Requests made before the dispatcher runs collapse into one measurement. The flag is
        // cleared before measuring, so a change made during the measurement can schedule another.
        if ((bool)pagina.GetValue(MedidaPendenteProperty)) return;
        pagina.SetValue(MedidaPendenteProperty, true);
        pagina.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            pagina.SetValue(MedidaPendenteProperty, false);
            MedirRolagens(pagina);
        });
    }

    // Só contam as Rolagens visíveis que ainda estão debaixo da página; a altura
    // que falta à maior delas soma-se à da página, até o teto de 1600.
    private static void MedirRolagens(FrameworkElement pagina)
    {
        if (pagina.GetValue(RolagensProperty) is not List<ScrollViewer> rolagens) return;
        bool Certo(ScrollViewer s)
        {
            // A viewport of 0 means the ScrollViewer has not been laid out, so it is left out.
            if (s.ViewportHeight <= 0) return false;
            DependencyObject? p = s;
            for (; p is not null && p != pagina; p = VisualTreeHelper.GetParent(p))
            {
                if (p is UIElement u && u.Visibility != Visibility.Visible) return false;
            }
            // A null here means the walk never met the page, so the ScrollViewer has left it and
            // no longer counts.
            return p is not null;
        }
        var certas = rolagens.Where(Certo).ToList();
        // Example: page 700, a Rolagem with extent 900 and viewport 500 adds 400, giving 1100. A
        // page of 1400 with the same Rolagem would reach 1800 and is held at 1600. With no visible
        // Rolagem, or a page not yet laid out, the value is 0.
        var excesso = certas.Count == 0 || pagina.ActualHeight <= 0 ? 0 :
            Math.Min(Math.Max(0, pagina.ActualHeight + certas.Max(s => s.ExtentHeight - s.ViewportHeight)), 1600);
        // The 1-pixel tolerance matters because setting the value re-measures the Rolagem, which
        // can raise ScrollChanged and schedule this again; sub-pixel drift would otherwise keep
        // the loop going.
        if (Math.Abs((double)pagina.GetValue(AlturaRolagensProperty) - excesso) > 1)
        {
            pagina.SetValue(AlturaRolagensProperty, excesso);
        }
    }

    /// <summary>
    /// Largura da DataGrid abaixo da qual a coluna se esconde.
    /// </summary>
    public static readonly DependencyProperty OcultarAbaixoProperty =
        Anexa<double>("OcultarAbaixo", 0d);

    public static double GetOcultarAbaixo(DependencyObject o) => (double)o.GetValue(OcultarAbaixoProperty);
    public static void SetOcultarAbaixo(DependencyObject o, double v) => o.SetValue(OcultarAbaixoProperty, v);

    /// <summary>Marca a dica posta por <see cref="DarDica"/>, para que só ela
    /// seja retirada quando o texto volta a caber.</summary>
    private static readonly DependencyProperty DicaNossaProperty = Anexa<bool>("DicaNossa", false);

    internal static void RepartirEstrela(DataGrid g)
    {
        foreach (var coluna in g.Columns.Where(c => c.Width.IsStar).ToList())
        {
            double peso = coluna.Width.Value;
            // Going through a fixed width and back makes the grid share out the star widths again;
            // assigning the same star value alone would not change the property. Math.Max keeps
            // that passing width at 1 or more, never zero.
            coluna.Width = new DataGridLength(Math.Max(coluna.MinWidth, 1d));
            coluna.Width = new DataGridLength(peso, DataGridLengthUnitType.Star);
        }
    }

    private static void DarDica(FrameworkElement onde, TextBlock t)
    {
        bool nossa = (bool)onde.GetValue(DicaNossaProperty);
        // A tooltip set by anyone else is left untouched.
        if (!nossa && onde.ToolTip is not null) return;

        if (Abreviado(t))
        {
            onde.ToolTip = new TextRange(t.ContentStart, t.ContentEnd).Text;
            onde.SetValue(DicaNossaProperty, true);
            return;
        }

        if (nossa)
        {
            // ClearValue rather than null, so a tooltip from a style or an inherited value comes
            // back.
            onde.ClearValue(FrameworkElement.ToolTipProperty);
            onde.ClearValue(DicaNossaProperty);
        }
    }

    private static bool Abreviado(TextBlock t)
    {
        // Text without trimming is never treated as clipped.
        if (t.TextTrimming == TextTrimming.None) return false;

        // The detached copy is measured without a limit to get the text's natural size.
        var copia = new TextBlock
        {
            FontFamily = t.FontFamily,
            FontSize = t.FontSize,
            FontWeight = t.FontWeight,
            FontStyle = t.FontStyle,
            Padding = t.Padding,
            TextWrapping = t.TextWrapping
        };
        TextOptions.SetTextFormattingMode(copia, TextOptions.GetTextFormattingMode(t));

        var trechos = LogicalTreeHelper.GetChildren(t).OfType<Run>().ToList();
        if (trechos.Count == 0) copia.Text = t.Text;
        foreach (var trecho in trechos)
        {
            copia.Inlines.Add(new Run(trecho.Text)
            {
                FontFamily = trecho.FontFamily,
                FontSize = trecho.FontSize,
                FontWeight = trecho.FontWeight,
                FontStyle = trecho.FontStyle
            });
        }

        // Wrapping text is measured at the real width and its height compared; single-line text is
        // compared by width. Example: ActualWidth 120 and natural width 121.5 count as clipped,
        // 120.8 does not.
        bool quebra = t.TextWrapping != TextWrapping.NoWrap;
        copia.Measure(new Size(quebra ? t.ActualWidth : double.PositiveInfinity, double.PositiveInfinity));
        return quebra
            ? copia.DesiredSize.Height > t.ActualHeight + 1
            : copia.DesiredSize.Width > t.ActualWidth + 1;
    }

    /// <summary>Ajusta as colunas declaradas na grade e as que chegarem depois:
    /// largura mínima para o cabeçalho e reticências no texto das células.</summary>
    public static readonly DependencyProperty ColunasProperty =
        Anexa<bool>("Colunas", false, (d, e) =>
        {
            if (d is not DataGrid grade) return;
            if (e.NewValue is not (true)) return;
            foreach (DataGridColumn original in grade.Columns)
            {
                AjustarColuna(grade, original);
            }
            // Columns added later get the same adjustment.
            grade.Columns.CollectionChanged += (_, b) =>
            {
                if (b.NewItems is not null)
                {
                    foreach (DataGridColumn coluna in b.NewItems)
                    {
                        AjustarColuna(grade, coluna);
                    }
                }
            };
        });

    public static bool GetColunas(DependencyObject o) => (bool)o.GetValue(ColunasProperty);
    public static void SetColunas(DependencyObject o, bool v) => o.SetValue(ColunasProperty, v);

    private static void AjustarColuna(DataGrid grade, DataGridColumn coluna)
    {
        if (coluna.Header is string s && s.Length > 0)
        {
            // A palavra mais larga do cabeçalho tem de caber numa linha.
            var fonte = (FontFamily)(Application.Current?.TryFindResource("Fonte") ?? grade.FontFamily);
            // Each word is measured at size 11 SemiBold. Example: a widest word of 58.3 gives ceil
            // 59 + 27 = 86. The existing MinWidth is never lowered.
            double maior = s.Split(' ').Max(p => LarguraDoTexto(p, fonte, 11, FontWeights.SemiBold));
            coluna.MinWidth = Math.Max(coluna.MinWidth, Math.Ceiling(maior) + 27);
        }

        // Star and auto widths are untouched. A fixed width also becomes the minimum, so the
        // column can't be dragged narrower than declared.
        if (coluna.Width.IsAbsolute && coluna.Width.Value < coluna.MinWidth)
        {
            coluna.Width = new DataGridLength(coluna.MinWidth);
        }
        else if (coluna.Width.IsAbsolute)
        {
            coluna.MinWidth = coluna.Width.Value;
        }

        if (coluna is DataGridTextColumn texto)
        {
            // A style that sets TextWrapping itself, through BasedOn or in a DataTrigger keeps its
            // behavior. Otherwise trimming is added on a new style based on the old one, so its
            // setters stay.
            if (texto.ElementStyle is not { } de || !Define(de, TextBlock.TextWrappingProperty))
            {
                var nova = new Style(typeof(TextBlock), texto.ElementStyle);
                nova.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                texto.ElementStyle = nova;
            }
        }
    }

    private static bool Define(Style s, DependencyProperty p)
    {
        for (Style? corrente = s; corrente is not null; corrente = corrente.BasedOn)
        {
            if (corrente.Setters.OfType<Setter>().Any(x => x.Property == p)) return true;
            // Only DataTrigger setters are checked among the triggers.
            if (corrente.Triggers.OfType<DataTrigger>().Any(t => t.Setters.OfType<Setter>().Any(x => x.Property == p))) return true;
        }
        return false;
    }

    private static double LarguraDoTexto(string texto, FontFamily fonte, double tamanho, FontWeight peso)
    {
        return new FormattedText(
            texto,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(fonte, FontStyles.Normal, peso, FontStretches.Normal),
            tamanho,
            Brushes.Black,
            null,
            TextFormattingMode.Display,
            1d).WidthIncludingTrailingWhitespace;
    }

    /// <summary>Largura da grade abaixo da qual as colunas viram linhas.</summary>
    public static readonly DependencyProperty EmpilharAbaixoProperty =
        Anexa<double>("EmpilharAbaixo", 0d, (d, e) =>
        {
            if (d is not Grid grade) return;
            grade.SizeChanged -= Grid_SizeChanged;
            if (e.NewValue is double limiar && limiar > 0) grade.SizeChanged += Grid_SizeChanged;
        });

    public static double GetEmpilharAbaixo(DependencyObject o) => (double)o.GetValue(EmpilharAbaixoProperty);
    public static void SetEmpilharAbaixo(DependencyObject o, double v) => o.SetValue(EmpilharAbaixoProperty, v);

    public static readonly DependencyProperty LinhaEmpilhadaProperty =
        Anexa<GridLength>("LinhaEmpilhada", GridLength.Auto);

    public static GridLength GetLinhaEmpilhada(DependencyObject o) => (GridLength)o.GetValue(LinhaEmpilhadaProperty);
    public static void SetLinhaEmpilhada(DependencyObject o, GridLength v) => o.SetValue(LinhaEmpilhadaProperty, v);

    /// <summary>Altura mínima que a página recebe enquanto a grade estiver empilhada.</summary>
    public static readonly DependencyProperty AlturaEmpilhadoProperty =
        Anexa<double>("AlturaEmpilhado", 0d);

    public static double GetAlturaEmpilhado(DependencyObject o) => (double)o.GetValue(AlturaEmpilhadoProperty);
    public static void SetAlturaEmpilhado(DependencyObject o, double v) => o.SetValue(AlturaEmpilhadoProperty, v);

    #region Empilhamento das colunas-cabeçalho

    private static readonly DependencyProperty AntesProperty = Anexa<Antes?>("Antes", null);

    private sealed record Antes(
        List<ColumnDefinition> Colunas,
        List<RowDefinition> Linhas,
        List<(FrameworkElement Filho, int Coluna, int Linha, int Span, int RowSpan, Thickness Margem)> Filhos);

    /// <summary>Empilha ou desempilha a grade quando a largura cruza o limiar.</summary>
    private static void Grid_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged || sender is not Grid g) return;

        bool estreito = e.NewSize.Width < GetEmpilharAbaixo(g);
        // A stored Antes means the grid is already stacked, so only a crossing of the threshold
        // acts. With 800: going from 900 to 700 stacks, from 700 to 650 does nothing.
        if (estreito == (g.GetValue(AntesProperty) is not null)) return;

        if (estreito) Empilhar(g);
        else Desempilhar(g);

        // Na página sem rolagem a altura empilhada é a mínima: o pé vai grudado no corpo e não fica
        // nada buraco dentro nem o pé sai pela borda de baixo. A página que rola troca pelo
        // derivado da própria Rolagem: métrica sua.
        var altura = GetAlturaEmpilhado(g);
        if (altura <= 0 ||
            Pagina(g) is not { } pagina) return;
        if (estreito)
        {
            // Max keeps the tallest height among grids stacked at the same time on the same page.
            pagina.SetCurrentValue(AlturaEmpilhadaPaginaProperty,
                Math.Max(altura, (double)pagina.GetValue(AlturaEmpilhadaPaginaProperty)));
        }
        else
        {
            pagina.ClearValue(AlturaEmpilhadaPaginaProperty);
        }
    }

    private static void Empilhar(Grid g)
    {
        var filhos = g.Children.OfType<FrameworkElement>()
            .Select(f => (Filho: f, Coluna: Grid.GetColumn(f), Linha: Grid.GetRow(f),
                          Span: Grid.GetColumnSpan(f), RowSpan: Grid.GetRowSpan(f), Margem: f.Margin))
            .ToList();
        // The same ColumnDefinition and RowDefinition objects are kept, so unstacking puts back
        // the original instances.
        g.SetValue(AntesProperty, new Antes(
            g.ColumnDefinitions.ToList(), g.RowDefinitions.ToList(), filhos));

        // O vão entre as linhas é a largura da primeira coluna fixa sem filhos.
        var gap = g.ColumnDefinitions.Select((c, i) => (Definicao: c, Indice: i))
            .Where(x => x.Definicao.Width.IsAbsolute
                && filhos.All(f => f.Coluna != x.Indice))
            .Select(x => x.Definicao.Width.Value)
            .DefaultIfEmpty(16).First();

        g.ColumnDefinitions.Clear();
        g.RowDefinitions.Clear();
        int linha = 0;
        // Each original cell becomes one row, in row-then-column order. Children that share a cell
        // stay together in the same row.
        foreach (var grupo in filhos.GroupBy(x => (x.Linha, x.Coluna)).OrderBy(x => x.Key))
        {
            g.RowDefinitions.Add(new RowDefinition
            {
                Height = GetLinhaEmpilhada(grupo.First().Filho)
            });
            foreach (var (filho, _, _, _, _, margem) in grupo)
            {
                Grid.SetRow(filho, linha);
                Grid.SetColumn(filho, 0);
                Grid.SetColumnSpan(filho, 1);
                Grid.SetRowSpan(filho, 1);
                // The first row gets no extra top margin. Margins are restored from Antes when the
                // grid unstacks.
                if (linha > 0)
                {
                    filho.Margin = new Thickness(margem.Left, margem.Top + gap, margem.Right, margem.Bottom);
                }
            }
            linha++;
        }
    }

    private static void Desempilhar(Grid g)
    {
        if (g.GetValue(AntesProperty) is not Antes antes) return;
        // Cleared first so the grid already reads as unstacked while its layout is restored.
        g.ClearValue(AntesProperty);
        g.ColumnDefinitions.Clear();
        g.RowDefinitions.Clear();
        foreach (var c in antes.Colunas) g.ColumnDefinitions.Add(c);
        foreach (var l in antes.Linhas) g.RowDefinitions.Add(l);
        
        foreach (var (filho, coluna, linha, span, rowSpan, margem) in antes.Filhos)
        {
            Grid.SetColumn(filho, coluna);
            Grid.SetRow(filho, linha);
            Grid.SetColumnSpan(filho, span);
            Grid.SetRowSpan(filho, rowSpan);
            filho.Margin = margem;
        }
    }

    #endregion

    // O UserControl mais externo acima do elemento, sem passar da RolagemPagina.
    private static UserControl? Pagina(DependencyObject o)
    {
        UserControl? pagina = null;
        // The walk continues upward, so the outermost UserControl wins. It stops at the first
        // RolagemPagina.
        for (var p = VisualTreeHelper.GetParent(o); p is not null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is RolagemPagina) break;
            if (p is UserControl u) pagina = u;
        }
        return pagina;
    }

    public static double GetAlturaMinima(DependencyObject o) => (double)o.GetValue(AlturaMinimaProperty);
    public static void SetAlturaMinima(DependencyObject o, double v) => o.SetValue(AlturaMinimaProperty, v);

    /// <summary>A maior das alturas pedidas para a página: a mínima, a do
    /// empilhamento e a das Rolagens.</summary>
    internal static double AlturaDaPagina(DependencyObject pagina)
        => Math.Max(Math.Max(
            GetAlturaMinima(pagina), (double)pagina.GetValue(AlturaEmpilhadaPaginaProperty)),
            (double)pagina.GetValue(AlturaRolagensProperty));
}
