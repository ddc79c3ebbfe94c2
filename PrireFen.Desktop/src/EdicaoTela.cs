using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>
/// Mostra ou esconde elementos da tela conforme a edição (simples ou completa).
/// </summary>
public static partial class EdicaoTela
{
    /// <summary>
    /// null = segue a edição de verdade (e a chave instalada). true/false = força a edição simples ou completa.
    /// </summary>
    private static bool? _forcado;

    internal static void Forcar(bool? simples) => _forcado = simples;

    /// <summary>
    /// Há chave de licença valendo nesta loja (a leitura dos módulos guarda a situação por 30 s).
    /// </summary>
    private static bool TemChave() => Modulos.Licenca.Licenca is not null;

    /// <summary>
    /// Simple unless forced: a free edition without an installed key. This is read on every call,
    /// so Forcar only affects elements checked afterwards.
    /// </summary>
    public static bool Simples => _forcado ?? (Edicao.Atual.Gratuita && !TemChave());

    /// <summary>Elemento que só aparece na edição completa.</summary>
    public static readonly DependencyProperty SoCompletaProperty =
        DependencyProperty.RegisterAttached("SoCompleta", typeof(bool), typeof(EdicaoTela),
            new PropertyMetadata(false, Marcado));

    /// <summary>Elemento que só aparece na edição simples.</summary>
    public static readonly DependencyProperty SoSimplesProperty =
        DependencyProperty.RegisterAttached("SoSimples", typeof(bool), typeof(EdicaoTela),
            new PropertyMetadata(false, Marcado));

    public static bool GetSoCompleta(DependencyObject o) => (bool)o.GetValue(SoCompletaProperty);
    public static void SetSoCompleta(DependencyObject o, bool v) => o.SetValue(SoCompletaProperty, v);

    public static bool GetSoSimples(DependencyObject o) => (bool)o.GetValue(SoSimplesProperty);
    public static void SetSoSimples(DependencyObject o, bool v) => o.SetValue(SoSimplesProperty, v);

    /// <summary>Esconde o elemento conforme a edição atual: SoCompleta na simples, SoSimples na completa.</summary>
    public static bool Escondido(DependencyObject o) => Simples
        ? GetSoCompleta(o)
        : GetSoSimples(o);

    /// <summary>
    /// Ao marcar: uma coluna de DataGrid é escondida na hora; outros elementos também são
    /// conferidos ao inicializar e ao carregar.
    /// </summary>
    private static void Marcado(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // Only setting true acts. Setting false later does not show the element again.
        if (e.NewValue is not bool quer || !quer) return;

        // A DataGrid column is not a FrameworkElement and has no load events, so it is checked
        // only once, here.
        if (o is DataGridColumn col)
        {
            if (Escondido(col))
            {
                col.Visibility = Visibility.Collapsed;
            }

            return;
        }

        if (o is not FrameworkElement el)
        {
            return;
        }

        // The element is checked now and again at Initialized and Loaded, so a Visibility set
        // later in XAML or by a style is overridden. The handlers stay attached.
        Aplicar(el);
        el.Initialized += (_, _) => Aplicar(el);
        el.Loaded += (_, _) => Aplicar(el);
    }

    private static void Aplicar(FrameworkElement el)
    {
        // This only ever collapses; nothing here makes an element visible again.
        if (Escondido(el))
        {
            el.Visibility = Visibility.Collapsed;
        }
    }
}

/// <summary>
/// Texto conforme a edição: <see cref="Simples"/> na edição simples, <see cref="Completo"/> na completa.
/// </summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
public sealed class TextoModo : System.Windows.Markup.MarkupExtension
{
    public string Simples { get; set; } = "";
    public string Completo { get; set; } = "";

    /// <summary>
    /// The text is picked once, when the markup is read. A later Forcar does not change it.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) =>
        EdicaoTela.Simples ? Simples : Completo;
}
