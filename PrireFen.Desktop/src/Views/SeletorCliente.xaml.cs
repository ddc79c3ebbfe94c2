using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PrireFen.Dados.Servicos;
using PrireFen.Desktop;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Busca de cliente: caixa de texto + lista embaixo, filtrada enquanto se digita,
/// com teclado para mover e escolher. Na lista ficam os dados que ajudam a escolher
/// o certo (documento, telefone, dívida).
/// </summary>
public partial class SeletorCliente : UserControl
{
    /// <summary>
    /// The search asks for one row more than this, so the footer can tell that more matches exist.
    /// </summary>
    internal const int Linhas = 20;

    public static readonly DependencyProperty ClienteProperty = DependencyProperty.Register(
        nameof(Cliente), typeof(Cliente), typeof(SeletorCliente),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((SeletorCliente)d).AoMudarCliente()));

    /// <summary>Cliente escolhido (<c>null</c> quando nenhum). Bind bidirecional.</summary>
    public Cliente? Cliente
    {
        get => (Cliente?)GetValue(ClienteProperty);
        set => SetValue(ClienteProperty, value);
    }

    /// <summary>Busca quem aparece na lista, junto com o saldo devedor de cada um.</summary>
    internal Func<string, List<ClienteSaldo>> Procurar { get; set; } =
        texto => new ClienteServico().Buscar(texto, somenteDevedores: false, limite: Linhas + 1);

    public SeletorCliente()
    {
        InitializeComponent();
        PreviewKeyDown += AoTeclar;
        // The popup is not closed by outside clicks (StaysOpen), so it must be closed here or it
        // stays on screen.
        Unloaded += (_, _) => Janela.IsOpen = false;
        // Hidden with no client chosen: the text, message and list are cleared so the control
        // reappears empty. A chosen client is kept.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible && Cliente is null)
            {
                Escrever("");
                MostrarSituacao("");
                Fechar();
            }
        };
    }

    /// <summary>Tem algo na lista no momento.</summary>
    internal bool ListaAberta => Lista.ItemsSource is not null;

    internal IEnumerable<Opcao> Opcoes => Lista.Items.OfType<Opcao>();

    /// <summary>Texto do campo — a palavra que filtra a lista.</summary>
    internal string Texto
    {
        get => Campo.Text;
        set => Campo.Text = value;
    }

    /// <summary>Coloca o foco no campo e seleciona o que há lá.</summary>
    public void Focar()
    {
        Campo.Focus();
        Campo.SelectAll();
    }

    /// <summary>
    /// Set while the text is changed by code, so TextChanged neither clears the choice nor
    /// searches.
    /// </summary>
    private bool _escrevendo;
    /// <summary>
    /// Set while typing clears the choice, so AoMudarCliente keeps the typed text.
    /// </summary>
    private bool _digitando;
    /// <summary>
    /// Search generation: each search and each Fechar increments it, and results from an older
    /// generation are dropped.
    /// </summary>
    private int _busca;

    private void Escrever(string texto)
    {
        _escrevendo = true;
        Campo.Text = texto;
        Campo.CaretIndex = texto.Length;
        _escrevendo = false;
    }

    /// <summary>Efeito da escolha: o campo assume o nome e, se o cliente estiver bloqueado, aparece o aviso.</summary>
    private void AoMudarCliente()
    {
        var c = Cliente;
        if (c is not null)
        {
            if (Campo.Text != c.Nome)
            {
                Escrever(c.Nome);
            }
            Fechar();
            MostrarSituacao(c.Bloqueado
                ? "⚠ Cliente bloqueado" + (string.IsNullOrWhiteSpace(c.MotivoBloqueio) ? "." : ": " + c.MotivoBloqueio)
                : "");
            return;
        }
        // Limpo por fora apaga o campo; limpo enquanto se digita, o texto digitado fica.
        if (!_digitando)
        {
            Escrever("");
        }
        MostrarSituacao("");
    }

    private void MostrarSituacao(string texto)
    {
        Situacao.Text = texto;
        Situacao.Visibility = texto.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Fechar()
    {
        // Increments the generation so a search still running cannot reopen the list after it was
        // closed.
        _busca++;
        Janela.IsOpen = false;
        Lista.ItemsSource = null;
    }

    /// <summary>Cada letra dispara uma busca, com atraso curto para não pesquisar letra por letra e para a versão nova vencer a antiga.</summary>
    private void Campo_TextChanged(object sender, TextChangedEventArgs e)
    {
        Dica.Visibility = Campo.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_escrevendo)
        {
            return;
        }
        // Right after a choice the text equals the name, so only real edits reset the choice.
        if (Cliente is { } escolhido && escolhido.Nome != Campo.Text)
        {
            _digitando = true;
            Cliente = null; // mudar o texto depois de escolher zera a escolha
            _digitando = false;
        }
        _ = BuscarAsync(atraso: true);
    }

    internal async Task BuscarAsync(bool atraso = false)
    {
        var vez = ++_busca;
        var texto = Campo.Text.Trim();
        // Fewer than two characters after trimming closes the list without querying, e.g. "a " has
        // length 1.
        if (texto.Length < 2)
        {
            Fechar();
            return;
        }
        if (atraso)
        {
            // Typing again within 250 ms increments the generation, and this call gives up at the
            // next check.
            await Task.Delay(TimeSpan.FromMilliseconds(250));
        }
        if (vez != _busca)
        {
            return; // digitou de novo enquanto buscava — deixa a busca mais nova
        }
        List<ClienteSaldo> achados;
        try
        {
            // The query runs off the UI thread; the code after the await goes back to it.
            achados = await Task.Run(() => Procurar(texto));
        }
        catch (Exception ex)
        {
            // An error from an outdated search is ignored so it does not overwrite newer results.
            if (vez != _busca)
            {
                return;
            }
            Fechar();
            MostrarSituacao(FalhaBanco.SemConexao(ex)
                ? "Sem conexão com o servidor de banco de dados."
                : "Não foi possível procurar o cliente: " + ex.GetBaseException().Message);
            return;
        }
        if (vez != _busca)
        {
            return;
        }
        MostrarSituacao("");
        // With 21 results, 20 are shown and the footer asks for more text. With none, the list is
        // hidden but the popup still opens to show the footer.
        Lista.ItemsSource = achados.Take(Linhas).Select(x => new Opcao(x)).ToList();
        Lista.SelectedIndex = achados.Count > 0 ? 0 : -1;
        Lista.Visibility = achados.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Rodape.Text = achados.Count == 0
            ? "Nenhum cliente encontrado. Cadastre em \"Clientes e fiado\"."
            : achados.Count > Linhas ? $"Mostrando os {Linhas} primeiros: digite mais para refinar." : "";
        Rodape.Visibility = Rodape.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Janela.IsOpen = true;
    }

    private void AoTeclar(object sender, KeyEventArgs e)
    {
        if (!Janela.IsOpen)
        {
            // Down with the list closed searches at once, with no delay.
            if (e.Key == Key.Down && Cliente is null)
            {
                _ = BuscarAsync();
                e.Handled = true;
            }
            return;
        }
        switch (e.Key)
        {
            case Key.Down or Key.Up:
                Mover(e.Key == Key.Down ? 1 : -1);
                e.Handled = true;
                break;
            case Key.Enter:
                Escolher(Lista.SelectedItem as Opcao);
                e.Handled = true;
                break;
            case Key.Escape:
                Fechar();
                e.Handled = true;
                break;
        }
    }

    internal void Mover(int passo)
    {
        if (Lista.Items.Count == 0)
        {
            return;
        }
        // Clamped, not wrapped: Up on the first item stays on the first.
        Lista.SelectedIndex = Math.Clamp(Lista.SelectedIndex + passo, 0, Lista.Items.Count - 1);
        Lista.ScrollIntoView(Lista.SelectedItem);
    }

    /// <summary>Escolhe a opção e mostra a situação do cliente (dívida e limite).</summary>
    internal void Escolher(Opcao? o)
    {
        if (o is null)
        {
            return;
        }
        Cliente = o.Dados.Cliente;
        var limite = o.Dados.Cliente.LimiteFiado;
        // Assigning Cliente above has already put the blocked warning in Situacao, so it is kept
        // in front of the balance.
        MostrarSituacao((o.Dados.Cliente.Bloqueado ? Situacao.Text + "  " : "")
                        + (o.Dados.Saldo > 0 ? $"Deve {o.Dados.Saldo:C2}" : "Não deve nada")
                        + (limite > 0 ? $" · limite de {limite:C2}" : ""));
        Campo.CaretIndex = Campo.Text.Length;
    }

    private void Lista_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d
            && ItemsControl.ContainerFromElement(Lista, d) is ListBoxItem { DataContext: Opcao o })
        {
            Escolher(o);
            Campo.Focus();
            e.Handled = true;
        }
    }

    private void Campo_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (Lista.IsMouseOver)
        {
            return; // foi um clique na lista: a escolha acontece mesmo com o foco em outro lugar
        }
        Fechar();
        // The hint appears only when something was typed but nothing was chosen.
        if (Cliente is null && Campo.Text.Trim().Length > 0)
        {
            MostrarSituacao("Escolha o cliente na lista (setas e Enter).");
        }
    }

    internal sealed record Opcao(ClienteSaldo Dados)
    {
        public string Nome => Dados.Cliente.Nome;

        /// <summary>
        /// Blank phone or document is left out; with both blank the line is empty.
        /// </summary>
        public string Contato => string.Join(" · ", new[] { Dados.Cliente.Telefone, Dados.Cliente.Documento }
                                                        .Where(x => !string.IsNullOrWhiteSpace(x)));

        public string Divida => Dados.Saldo > 0 ? $"deve {Dados.Saldo:C2}" : "";
    }
}
