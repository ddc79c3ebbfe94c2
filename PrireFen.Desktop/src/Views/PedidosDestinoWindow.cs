/*
 * Shows a modal dialog for picking where an order goes: an already open comanda or mesa from a
 * list or, when allowed, a new number typed with its type. Escolher builds the window, blocks on
 * ShowDialog and returns whatever Confirmar stored in _resultado, so closing without confirming
 * yields null. The number box and the list clear each other so only one choice is live at a time.
 * The open orders load off the UI thread once the window appears, minus the source order.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Escolhe onde jogar o pedido: comanda, mesa ou número novo.</summary>
public sealed class PedidosDestinoWindow : PedidosJanelaBase
{
    /// <summary>
    /// Either PedidoId is set and Numero is null (an open order picked from the list), or PedidoId
    /// is null and Numero holds the trimmed typed number; Tipo is filled in both cases.
    /// </summary>
    public readonly record struct Destino(int? PedidoId, TipoPedido Tipo, string? Numero);

    readonly ListBox _lista;
    readonly TextBox? _numero;
    readonly RadioButton? _mesa;
    /// <summary>
    /// Id of the source order, dropped from the list when the open orders arrive.
    /// </summary>
    readonly int _excluir;
    /// <summary>
    /// Stays null unless Confirmar reaches one of its Close calls.
    /// </summary>
    Destino? _resultado;

    /// <summary>excluirPedidoId: o pedido de origem na transferência (não se mostra como destino). permitirNova: aceita também um número novo, de comanda ou de mesa.</summary>
    public static Destino? Escolher(string titulo, string mensagem, int excluirPedidoId, bool permitirNova)
    {
        var janela = new PedidosDestinoWindow(titulo, mensagem, excluirPedidoId, permitirNova) { Owner = Application.Current.MainWindow };
        janela.ShowDialog();
        return janela._resultado;
    }

    PedidosDestinoWindow(string titulo, string mensagem, int excluir, bool permitirNova) : base(titulo, mensagem, 480, "Confirmar")
    {
        _excluir = excluir;
        if (permitirNova)
        {
            _numero = new TextBox { MaxLength = 30 };
            var comanda = new RadioButton { Content = "Comanda", Style = (Style)FindResource("Segmento"), IsChecked = true, GroupName = "dest" };
            _mesa = new RadioButton { Content = "Mesa", Style = (Style)FindResource("Segmento"), GroupName = "dest" };
            var segmentos = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            segmentos.Children.Add(comanda);
            segmentos.Children.Add(_mesa);

            Corpo.Children.Add(Rotulo("NÚMERO NOVO (ABRE SE NÃO ESTIVER ABERTA)"));
            Corpo.Children.Add(segmentos);
            Corpo.Children.Add(_numero);
            // começou a digitar um número: a lista não vale mais (Enter confirmaria a seleção em vez de abrir o número)
            _numero.TextChanged += (_, _) => { if (_numero.Text.Length > 0) _lista.SelectedItem = null; };
            Corpo.Children.Add(new TextBlock { Text = "OU ESCOLHA UMA ABERTA", Style = (Style)FindResource("Rotulo"), Margin = new Thickness(0, 16, 0, 6) });
        }
        else Corpo.Children.Add(Rotulo("COMANDAS E MESAS ABERTAS"));

        _lista = new ListBox { Height = 260, BorderThickness = new Thickness(1), BorderBrush = (Brush)FindResource("Borda"), FontSize = 14, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _lista.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("""
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <DockPanel Margin="6,7">
                <TextBlock DockPanel.Dock="Right" Text="{Binding Total, StringFormat=C2}" FontWeight="SemiBold" Margin="10,0,0,0"/>
                <TextBlock Text="{Binding Rotulo}" FontWeight="SemiBold"/>
                <TextBlock Text="{Binding Cliente}" Foreground="#6B7280" Margin="10,0,0,0" TextTrimming="CharacterEllipsis"/>
              </DockPanel>
            </DataTemplate>
            """);
        ScrollViewer.SetHorizontalScrollBarVisibility(_lista, ScrollBarVisibility.Disabled);
        _lista.MouseDoubleClick += (_, _) =>
        {
            if (_lista.SelectedItem is not null) Dialogo.Tentar(Confirmar);
        };
        // Mirror of the TextChanged handler: picking a row empties the number. The resulting empty
        // text does not clear the selection again, so the two handlers never loop.
        _lista.SelectionChanged += (_, _) =>
        {
            if (_lista.SelectedItem is not null && _numero is not null) _numero.Text = "";
        };
        Corpo.Children.Add(_lista);

        // Focus goes to the number box when it exists, otherwise to the list.
        Loaded += async (_, _) =>
        {
            (_numero ?? (UIElement)_lista).Focus();
            try
            {
                // ListarAbertos runs on a thread-pool thread so the window stays responsive; the
                // await resumes on the UI thread before ItemsSource is set.
                var abertos = await System.Threading.Tasks.Task.Run(() => new PedidoServico().ListarAbertos());
                _lista.ItemsSource = abertos.Where(p => p.Id != _excluir)
                    .Select(p => new Opcao(p.Id, p.Tipo, PedidoTexto.Rotulo(p), p.ClienteNome, p.Total)).ToList();
            }
            catch (Exception ex) { Dialogo.Erro(ex); }
        };
    }

    protected override void Confirmar()
    {
        // A typed number takes priority over the list; text that is only whitespace counts as
        // empty and falls through to the list check.
        if (_numero is not null && !string.IsNullOrWhiteSpace(_numero.Text))
        {
            // With the default Comanda segment checked, the type is Comanda.
            _resultado = new Destino(null, _mesa?.IsChecked == true ? TipoPedido.Mesa : TipoPedido.Comanda, _numero.Text.Trim());
            Close();
            return;
        }
        // With nothing chosen, the error message depends on whether the number box was offered.
        if (_lista.SelectedItem is not Opcao o)
            throw new RegraNegocioException(_numero is null ? "Escolha a comanda/mesa." : "Digite um número ou escolha uma comanda/mesa aberta.");
        _resultado = new Destino(o.Id, o.Tipo, null);
        Close();
    }

    /// <summary>
    /// Row model for the list; its Rotulo, Cliente and Total feed the bindings in the item
    /// template.
    /// </summary>
    sealed record Opcao(int Id, TipoPedido Tipo, string Rotulo, string? Cliente, decimal Total);
}
