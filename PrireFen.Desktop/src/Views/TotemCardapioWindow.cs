/*
 * Lets an administrator choose which products the kiosk shows, keeping every check change pending
 * until Save. Typing in the search box restarts a 400 ms timer, and the filter checkbox reloads at
 * once. Both go through CarregarAsync, which queries the service on a pool thread and drops
 * answers overtaken by a newer call. Rows are rebuilt with pending choices taking precedence over
 * stored ones. Each row's setter reports to Marcar, which keeps only the differences from the
 * stored value. Confirmar sends them in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Escolha dos produtos que aparecem no totem (só administrador). As marcações ficam
/// pendentes enquanto se busca e filtra, e são gravadas de uma vez ao salvar.
/// </summary>
public sealed class TotemCardapioWindow : PedidosJanelaBase
{
    /// <summary>
    /// _espera is the typing debounce: every keystroke restarts it, so only a 400 ms pause triggers
    /// a search.
    /// </summary>
    private readonly TotemServico _servico = new();
    private readonly int _usuarioId;
    /// <summary>Produto → exibir no totem, só o que difere do que está gravado.</summary>
    private readonly Dictionary<int, bool> _alteracoes = new();
    private readonly TextBox _busca;
    private readonly CheckBox _somenteNoCardapio;
    private readonly ListBox _lista;
    private readonly TextBlock _info;
    private readonly DispatcherTimer _espera = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>Descarta a resposta de uma busca já substituída por outra.</summary>
    private int _versao;
    /// <summary>
    /// _salvou becomes true only when DefinirExibicao reports more than zero changes written.
    /// </summary>
    private bool _salvou;

    /// <summary>Abre a escolha do cardápio; true quando alguma mudança foi gravada.</summary>
    public static bool Editar(Window dono, int usuarioId)
    {
        // ShowDialog blocks until the window closes. Closing without saving, or saving with
        // nothing pending, returns false.
        var janela = new TotemCardapioWindow(usuarioId) { Owner = dono };
        janela.ShowDialog();
        return janela._salvou;
    }

    /// <summary>
    /// The constructor is private, so Editar is the only way to open the window.
    /// </summary>
    private TotemCardapioWindow(int usuarioId)
        : base("Cardápio do totem", "Marque os produtos que o cliente vê no totem. Vendidos por peso ou sem preço não aparecem.", 620, "Salvar")
    {
        _usuarioId = usuarioId;

        _busca = Campo(60);
        // Stop then Start resets the interval, so typing "abc" quickly yields one search 400 ms
        // after the "c".
        _busca.TextChanged += (_, _) => { _espera.Stop(); _espera.Start(); };
        // Stopping first makes the timer fire once per pause instead of repeating every 400 ms.
        _espera.Tick += async (_, _) => { _espera.Stop(); await CarregarAsync(); };
        _somenteNoCardapio = new CheckBox { Content = "Só os que já estão no cardápio", Margin = new Thickness(0, 0, 0, 8) };
        // The checkbox reloads right away, bypassing the debounce.
        _somenteNoCardapio.Click += async (_, _) => await CarregarAsync();
        _info = new TextBlock { Style = (Style)FindResource("Subtitulo"), Margin = new Thickness(0, 6, 0, 0) };

        _lista = new ListBox { Height = 380, BorderThickness = new Thickness(1), BorderBrush = (Brush)FindResource("Borda"), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // IsChecked binds two-way by default in WPF, so clicking a box writes Linha.Marcado.
        // IsEnabled on Vendavel keeps unsellable rows locked.
        _lista.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("""
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <DockPanel Margin="4,5">
                <TextBlock DockPanel.Dock="Right" Text="{Binding PrecoTexto}" Margin="10,0,0,0"/>
                <CheckBox IsChecked="{Binding Marcado}" IsEnabled="{Binding Vendavel}" VerticalAlignment="Center">
                  <StackPanel>
                    <TextBlock Text="{Binding Nome}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding Detalhe}" Foreground="#6B7280"/>
                  </StackPanel>
                </CheckBox>
              </DockPanel>
            </DataTemplate>
            """);
        // Without horizontal scrolling, rows take the list width, so long names are cut by
        // CharacterEllipsis instead of widening the row.
        ScrollViewer.SetHorizontalScrollBarVisibility(_lista, ScrollBarVisibility.Disabled);

        Corpo.Children.Add(Grupo("Buscar (nome, código ou código de barras)", _busca, 8));
        Corpo.Children.Add(_somenteNoCardapio);
        Corpo.Children.Add(_lista);
        Corpo.Children.Add(_info);

        // The first load waits for Loaded so the list and text exist on screen.
        Loaded += async (_, _) => { _busca.Focus(); await CarregarAsync(); };
        // Stopping the timer keeps a pending tick from loading after the window has closed.
        Closed += (_, _) => _espera.Stop();
    }

    private async Task CarregarAsync()
    {
        // Each call takes a new number. Any later call makes this one stale, which lets fast
        // typing race safely.
        var versao = ++_versao;
        // Text and checkbox are read here, on the UI thread, before the work moves to Task.Run.
        var busca = _busca.Text;
        var somente = _somenteNoCardapio.IsChecked == true;
        _info.Text = "Carregando…";
        try
        {
            var produtos = await Task.Run(() => _servico.ListarParaConfigurar(busca, null, somente));
            // Only the latest call may replace the list.
            if (versao != _versao) return;
            // As marcações ainda não salvas valem sobre o que veio do banco.
            _lista.ItemsSource = produtos.Select(p => new Linha(p, this,
                _alteracoes.TryGetValue(p.Id, out var quer) ? quer : p.ExibirNoTotem)).ToList();
            AtualizarInfo(produtos.Count);
        }
        catch (Exception ex)
        {
            // Errors from a stale search are dropped the same way.
            if (versao != _versao) return;
            _info.Text = "";
            Dialogo.Erro(ex);
        }
    }

    private void AtualizarInfo(int? mostrados = null)
    {
        // Without an argument, the count comes from the current ItemsSource. The List<Linha> built
        // in CarregarAsync implements ICollection<Linha>.
        var n = mostrados ?? (_lista.ItemsSource as ICollection<Linha>)?.Count ?? 0;
        // From 500 rows on, a hint asks for a narrower search. For example, 3 rows and 2 pending
        // give "3 produto(s) na lista · 2 alteração(ões) a salvar".
        _info.Text = $"{n} produto(s) na lista" + (n >= 500 ? " (refine a busca para ver mais)" : "")
            + (_alteracoes.Count > 0 ? $" · {_alteracoes.Count} alteração(ões) a salvar" : "");
    }

    /// <summary>
    /// p.ExibirNoTotem is the stored value from the load, so unchecking and rechecking a box leaves
    /// nothing pending.
    /// </summary>
    private void Marcar(ProdutoCardapioTotem p, bool quer)
    {
        // Voltou ao estado gravado: não há o que salvar para ele.
        if (quer == p.ExibirNoTotem) _alteracoes.Remove(p.Id);
        else _alteracoes[p.Id] = quer;
        AtualizarInfo();
    }

    protected override void Confirmar()
    {
        // With nothing pending, the service is not called and the window just closes.
        if (_alteracoes.Count > 0)
            _salvou = _servico.DefinirExibicao(_alteracoes, _usuarioId) > 0;
        Close();
    }

    /// <summary>Linha da lista: o produto e a marcação de exibir no totem.</summary>
    private sealed class Linha(ProdutoCardapioTotem p, TotemCardapioWindow janela, bool marcado)
    {
        /// <summary>
        /// The initial value is the pending choice if one exists, otherwise the stored one, as
        /// chosen in CarregarAsync.
        /// </summary>
        private bool _marcado = marcado;
        public string Nome => p.Nome;
        public bool Vendavel => p.Vendavel;
        public string PrecoTexto => "R$ " + Numero.Moeda(p.Preco);
        /// <summary>
        /// "vendido por peso" takes precedence over "sem preço" when both apply.
        /// </summary>
        public string Detalhe => $"{p.Codigo} · {p.Categoria}"
            + (p.Pesavel ? " · vendido por peso" : p.Preco <= 0 ? " · sem preço" : "");
        public bool Marcado
        {
            get => _marcado;
            // Every set, including one from the binding, goes through Marcar so the pending map
            // and the info line stay current.
            set { _marcado = value; janela.Marcar(p, value); }
        }
    }
}
