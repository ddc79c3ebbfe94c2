/*
 * Footer badge control: a ButtonBase whose content (a small "by" label, a vector crown and a
 * two-tone name) is rebuilt in code by Montar whenever Foreground, FontSize, CorSufixo or CorPedra
 * change, because the pieces copy those brushes instead of inheriting them. A ControlTemplate
 * built in code wraps that content in a transparent padded Border, so the whole area takes clicks.
 * A mouse click, or the Invoke pattern from UI Automation, goes through Abrir to the replaceable
 * Navegador delegate. If that fails, a message box shows instead. A private automation peer
 * reports the control as a hyperlink.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace PrireFen.Desktop
{
    /// <summary>
    /// Selo "by Obveria Technologies" para os rodapés: texto e a coroa desenhada em vetor, sem depender
    /// de arquivo de imagem. Clicado, abre obveria.app no navegador; CorSufixo acompanha a cor do texto
    /// em cada superfície.
    /// </summary>
    public sealed class SeloObveria : ButtonBase
    {
        public const string Endereco = "https://obveria.app/";

        /// <summary>
        /// CorSufixo colors only the second run of the name. Its callback, Remontar, rebuilds the
        /// content that already exists so it picks up the new brush.
        /// </summary>
        public static readonly DependencyProperty CorSufixoProperty = DependencyProperty.Register(
            nameof(CorSufixo), typeof(Brush), typeof(SeloObveria),
            new PropertyMetadata(Pincel(124, 131, 144), Remontar));

        /// <summary>Abertura do endereço; trocável pelo teste no lugar do navegador.</summary>
        internal static Action<string> Navegador { get; set; } = endereco =>
        {
            // UseShellExecute = true lets the shell hand the address to the default browser
            // instead of trying to run it as an executable. The returned Process, if any, is
            // disposed at once because nothing waits on it.
            var info = new System.Diagnostics.ProcessStartInfo(endereco) { UseShellExecute = true };
            System.Diagnostics.Process.Start(info)?.Dispose();
        };

        public Brush CorSufixo
        {
            get => (Brush)GetValue(CorSufixoProperty);
            set => SetValue(CorSufixoProperty, value);
        }

        /// <summary>Pedra central da coroa.</summary>
        public static readonly DependencyProperty CorPedraProperty = DependencyProperty.Register(
            nameof(CorPedra), typeof(Brush), typeof(SeloObveria),
            new PropertyMetadata(Pincel(72, 184, 127), Remontar));

        public Brush CorPedra
        {
            get => (Brush)GetValue(CorPedraProperty);
            set => SetValue(CorPedraProperty, value);
        }

        public SeloObveria()
        {
            // Setting Foreground and FontSize below already runs Montar through OnPropertyChanged.
            // The explicit call after Template still guarantees content built from the final
            // values.
            Cursor = Cursors.Hand;
            Focusable = true;
            FontSize = 12.5;
            HorizontalAlignment = HorizontalAlignment.Left;
            ToolTip = "Conheça a Obveria Technologies (obveria.app)";
            AutomationProperties.SetName(this, "by Obveria Technologies, abrir o site obveria.app");
            Foreground = Pincel(174, 179, 189);
            Template = Modelo();
            Montar();
            Click += (_, _) => Abrir();
            // Hover feedback dims the whole control, crown and text together.
            MouseEnter += (_, _) => Opacity = 0.8;
            MouseLeave += (_, _) => Opacity = 1.0;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Content é montado em código, então herdar Foreground sozinho não basta: remonta a cada mudança.
            if (e.Property == ForegroundProperty || e.Property == FontSizeProperty) Montar();
        }

        /// <summary>
        /// Property callback shared by CorSufixo and CorPedra. OnPropertyChanged covers Foreground
        /// and FontSize.
        /// </summary>
        private static void Remontar(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SeloObveria)d).Montar();

        private static SolidColorBrush Pincel(byte r, byte g, byte b)
        {
            var p = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen, so the single instance used as a metadata default can be shared by every
            // badge and never changes.
            p.Freeze();
            return p;
        }

        private static ControlTemplate Modelo()
        {
            var alvo = new FrameworkElementFactory(typeof(Border));
            // A transparent brush, unlike a null background, makes the padding and the gaps
            // between the pieces hit-testable, so clicks there still reach the button.
            alvo.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            alvo.SetValue(Border.PaddingProperty, new Thickness(2, 4, 2, 4)); // área de toque confortável
            // A ContentPresenter with no settings shows the templated parent's Content by default,
            // so it displays whatever Montar assigns.
            alvo.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            return new ControlTemplate(typeof(SeloObveria)) { VisualTree = alvo };
        }

        /// <summary>
        /// Each call builds a fresh tree and drops the previous one. Colors and sizes are copied in
        /// at this moment, so any later change needs another call.
        /// </summary>
        private void Montar()
        {
            var texto = new TextBlock { FontSize = FontSize, VerticalAlignment = VerticalAlignment.Center };
            texto.Inlines.Add(new System.Windows.Documents.Run("Obveria")
            { FontWeight = FontWeights.SemiBold, Foreground = Foreground });
            texto.Inlines.Add(new System.Windows.Documents.Run(" Technologies") { Foreground = CorSufixo });

            var linha = new StackPanel { Orientation = Orientation.Horizontal };
            // The "by" label is half a point smaller than the name and keeps a 7 px gap before the
            // crown.
            linha.Children.Add(new TextBlock { Text = "by", FontSize = FontSize - 0.5, Foreground = Foreground,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0) });
            linha.Children.Add(Coroa());
            linha.Children.Add(texto);
            Content = linha;
        }

        /// <summary>
        /// A coroa da marca: dois traços e três pedras desenhados num canvas de 32×32, ajustados por
        /// uma viewbox do tamanho do texto. As pedras das pontas seguem o Foreground; a do meio, CorPedra.
        /// </summary>
        private System.Windows.Controls.Viewbox Coroa()
        {
            Path Traco(string dados, double espessura)
            {
                var p = new Path { Data = Geometry.Parse(dados), Stroke = Foreground, StrokeThickness = espessura,
                                   StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
                return p;
            }

            // Each stone has radius 2.3, centered at y 6.4, so it sits above the zigzag that
            // starts at y 11. Its x matches one of the three upper points.
            Path Pedra(double x, Brush cor)
                => new() { Data = new EllipseGeometry(new Point(x, 6.4), 2.3, 2.3), Fill = cor };

            var canvas = new System.Windows.Controls.Canvas { Width = 32, Height = 32 };
            // The zigzag runs 4.5,11 → 10.25,23.5 → 16,11 → 21.75,23.5 → 27.5,11, giving three
            // points at the x values of the stones.
            canvas.Children.Add(Traco("M4.5,11 L10.25,23.5 16,11 21.75,23.5 27.5,11", 3));
            canvas.Children.Add(Traco("M8,27.6 H24", 2.6));
            canvas.Children.Add(Pedra(4.5, Foreground));
            canvas.Children.Add(Pedra(16.0, CorPedra));
            canvas.Children.Add(Pedra(27.5, Foreground));

            // The Viewbox scales the 32×32 canvas to 1.5 × FontSize. At the default 12.5 that is
            // 18.75 px square, a scale of about 0.59.
            var viewbox = new System.Windows.Controls.Viewbox
            {
                Width = FontSize * 1.5, Height = FontSize * 1.5, Child = canvas,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            };
            return viewbox;
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        /// <summary>
        /// Static so that both the Click handler and the automation peer can call it.
        /// </summary>
        private static void Abrir()
        {
            try { Navegador(Endereco); }
            catch { MessageBox.Show("Não foi possível abrir o navegador. Acesse obveria.app.", "Obveria Commerce", MessageBoxButton.OK, MessageBoxImage.Information); }
        }

        /// <summary>O selo é texto clicável: aparece como link.</summary>
        private sealed class Peer : FrameworkElementAutomationPeer, System.Windows.Automation.Provider.IInvokeProvider
        {
            public Peer(SeloObveria dono) : base(dono) { }
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Hyperlink;
            protected override string GetClassNameCore() => "SeloObveria";
            protected override string? GetNameCore() => AutomationProperties.GetName(Owner);
            public override object? GetPattern(PatternInterface patternInterface)
                => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);
            /// <summary>
            /// BeginInvoke queues Abrir on the control's UI thread. The automation client's call
            /// returns without waiting for the browser launch or a possible message box.
            /// </summary>
            public void Invoke() => Owner.Dispatcher.BeginInvoke(Abrir);
        }
    }
}
