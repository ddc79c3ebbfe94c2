/*
 * Runs the full-screen self-service kiosk. The customer builds a cart, sends the order and sees a
 * ticket screen that returns to the menu on its own. All screen data lives in a TotemEstado object
 * set as DataContext, and the click handlers change it. A shared on-screen keyboard fills the
 * optional name and note fields. Sending runs CriarPedido off the UI thread and handles
 * price-change and rule errors separately. The window refuses to close until an administrator logs
 * in through a hidden panel opened by five quick taps or Ctrl+Shift+F12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Totem de autoatendimento em tela cheia: o cliente monta o pedido no cardápio preparado em
/// <see cref="TotemConfigWindow"/>, envia pelo <see cref="TotemServico"/>, recebe a senha e paga
/// no caixa. A equipe encerra com o login do administrador (cinco toques no nome da loja ou
/// Ctrl+Shift+F12).
/// </summary>
public partial class TotemWindow : Window
{
    /// <summary>Segundos da tela da senha antes de voltar ao cardápio.</summary>
    private const int SegundosSenha = 15;

    /// <summary>
    /// _toques holds recent tap times on the store name. _restante is the seconds left on the
    /// ticket screen. _podeFechar is set only after a successful admin login.
    /// </summary>
    private readonly TotemServico _servico = new();
    private readonly TotemEstado _estado = new();
    private readonly DispatcherTimer _contagem = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<DateTime> _toques = [];
    private int _restante;
    /// <summary>Campo que o teclado está editando: "nome" ou "obs".</summary>
    private string? _editando;
    private bool _podeFechar;

    /// <summary>
    /// Atalho "Totem" do PDV: mostra a configuração e, se o operador iniciar, abre o totem em
    /// tela cheia.
    /// </summary>
    public static void Iniciar(Window? dono)
    {
        // A null result means the operator did not start the kiosk, and nothing opens. Show is
        // non-modal, so Iniciar returns at once.
        var preparo = TotemConfigWindow.Preparar(dono);
        if (preparo == null) return;
        new TotemWindow(preparo).Show();
    }

    public TotemWindow(TotemPreparo preparo)
    {
        InitializeComponent();
        // Bindings read _estado, so the values set below show up without touching the controls.
        DataContext = _estado;
        _estado.Empresa = preparo.Empresa;
        // Sem mensagem gravada, fica a padrão do estado.
        if (!string.IsNullOrWhiteSpace(preparo.Config.MensagemBoasVindas))
            _estado.Mensagem = preparo.Config.MensagemBoasVindas;
        _estado.PedirNome = preparo.Config.PedirNome;
        _estado.PerguntarLocal = preparo.Config.PerguntarLocal;
        _estado.DefinirCardapio(preparo.Cardapio);

        // Teclado types into CampoTeclado. Its OK goes to ConfirmarTeclado, which decides the
        // target field from _editando.
        Teclado.Alvo = CampoTeclado;
        Teclado.Confirmado += ConfirmarTeclado;
        TecladoEquipe.Confirmado += () =>
        {
            // No usuário com a senha vazia, o OK passa para a senha em vez de tentar entrar.
            if (TecladoEquipe.Alvo == EquipeLogin && EquipeSenha.Password.Length == 0) EquipeSenha.Focus();
            else _ = EntrarEquipeAsync();
        };

        // Starting from SegundosSenha (15), each one-second tick counts down "14 s", "13 s" and so
        // on, and at 0 the screen resets.
        _contagem.Tick += (_, _) =>
        {
            _restante--;
            if (_restante <= 0) VoltarAoCardapio();
            else _estado.SenhaContagem = $"Voltando ao cardápio em {_restante} s";
        };

        // Alt+F4 e o fechar do sistema só valem depois do login da equipe.
        Closing += (_, e) => e.Cancel = !_podeFechar;
        // The timer is stopped on close so no tick touches the closed window.
        Closed += (_, _) => _contagem.Stop();
        // PreviewKeyDown sees keys before the focused control. The shortcut needs exactly Ctrl and
        // Shift, and Enter only submits while the password box has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                PedirEquipe();
            }
            else if (e.Key == Key.Enter && EquipeSenha.IsKeyboardFocused)
            {
                e.Handled = true;
                _ = EntrarEquipeAsync();
            }
        };
    }

    // -----------------------------------------------------------------
    // Cardápio e carrinho
    // -----------------------------------------------------------------
    private void Produto_Click(object sender, RoutedEventArgs e)
    {
        // The sender's DataContext is the product bound by the XAML template. Any other type is
        // ignored.
        if (((FrameworkElement)sender).DataContext is not TotemProduto produto) return;
        try
        {
            // Adicionar may refuse with RegraNegocioException, whose message is shown. Success
            // clears any earlier warning.
            _estado.Adicionar(produto, 1, null);
            Avisar(null);
        }
        catch (RegraNegocioException ex) { Avisar(ex.Message); }
    }

    /// <summary>
    /// The quantity is changed on the cart line object itself; the list is not rebuilt.
    /// </summary>
    private void Mais_Click(object sender, RoutedEventArgs e)
    {
        // Até 99 por linha, como no servidor.
        if (((FrameworkElement)sender).DataContext is TotemItemCarrinho linha && linha.Quantidade < TotemServico.MaxQuantidadeLinha)
            linha.Quantidade++;
    }

    private void Menos_Click(object sender, RoutedEventArgs e)
    {
        // For example, a line at 2 drops to 1, and the next press removes it.
        if (((FrameworkElement)sender).DataContext is not TotemItemCarrinho linha) return;
        // Na última unidade o "−" tira a linha.
        if (linha.Quantidade > 1) linha.Quantidade--;
        else _estado.Carrinho.Remove(linha);
    }

    private void Remover_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is TotemItemCarrinho linha) _estado.Carrinho.Remove(linha);
    }

    /// <summary>
    /// These buttons set the choice that Enviar_Click requires when PerguntarLocal is on.
    /// </summary>
    private void ComerAqui_Click(object sender, RoutedEventArgs e) => _estado.ParaViagem = false;
    private void ParaViagem_Click(object sender, RoutedEventArgs e) => _estado.ParaViagem = true;

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        _estado.Limpar();
        Avisar(null);
    }

    // -----------------------------------------------------------------
    // Nome e observação pelo teclado da tela
    // -----------------------------------------------------------------
    private void Nome_Click(object sender, RoutedEventArgs e) =>
        AbrirTeclado("nome", "Seu nome (opcional)", _estado.NomeCliente, TotemServico.MaxNomeCliente, true);

    /// <summary>
    /// The name capitalizes words and the note does not. Both lengths come from the service's
    /// maximums.
    /// </summary>
    private void Observacao_Click(object sender, RoutedEventArgs e) =>
        AbrirTeclado("obs", "Observação do pedido (opcional)", _estado.ObservacaoPedido, TotemServico.MaxObservacaoPedido, false);

    /// <summary>
    /// _editando is set first because ConfirmarTeclado uses it to decide which field receives the
    /// text.
    /// </summary>
    private void AbrirTeclado(string campo, string titulo, string? texto, int maximo, bool capitalizar)
    {
        _editando = campo;
        TituloTeclado.Text = titulo;
        CampoTeclado.MaxLength = maximo;
        CampoTeclado.Text = texto ?? "";
        // The caret goes to the end so typing continues the existing text.
        CampoTeclado.CaretIndex = CampoTeclado.Text.Length;
        Teclado.CapitalizarPalavras = capitalizar;
        Teclado.Reiniciar();
        PainelTeclado.Visibility = Visibility.Visible;
        CampoTeclado.Focus();
    }

    private void ConfirmarTeclado()
    {
        // Blank input is stored as null and other input trimmed. For example, "  Ana " becomes
        // "Ana".
        var texto = string.IsNullOrWhiteSpace(CampoTeclado.Text) ? null : CampoTeclado.Text.Trim();
        // With _editando null, confirm stores nothing and just closes.
        if (_editando == "nome") _estado.NomeCliente = texto;
        else if (_editando == "obs") _estado.ObservacaoPedido = texto;
        FecharTeclado();
    }

    private void FecharTeclado_Click(object sender, RoutedEventArgs e) => FecharTeclado();

    private void FecharTeclado()
    {
        _editando = null;
        PainelTeclado.Visibility = Visibility.Collapsed;
    }

    // -----------------------------------------------------------------
    // Envio do pedido e senha
    // -----------------------------------------------------------------
    private async void Enviar_Click(object sender, RoutedEventArgs e)
    {
        // Enviando blocks a second send while one is in flight. An empty cart sends nothing.
        if (_estado.Enviando || _estado.CarrinhoVazio) return;
        if (_estado.PerguntarLocal && !_estado.LocalDefinido)
        {
            Avisar("Escolha se vai comer aqui ou levar para viagem.");
            return;
        }
        // O preço exibido vai junto: se mudou, o servidor recusa e devolve os novos.
        var itens = _estado.Carrinho
            .Select(c => new ItemPedidoTotem(c.Produto.Id, c.Quantidade, c.Observacao, c.Produto.Preco))
            .ToList();
        // The name goes only when the kiosk asks for it, and the location is null when it is not
        // asked.
        var nome = _estado.PedirNome ? _estado.NomeCliente : null;
        var observacao = _estado.ObservacaoPedido;
        var paraViagem = _estado.PerguntarLocal ? _estado.ParaViagem : null;
        // The flag and the disabled button both stay set until the finally block.
        _estado.Enviando = true;
        BotaoEnviar.IsEnabled = false;
        Avisar(null);
        try
        {
            // Cart values were copied into locals above, so the pool thread never reads UI state.
            var pedido = await Task.Run(() => _servico.CriarPedido(itens, nome, observacao, paraViagem));
            MostrarSenha(pedido);
        }
        catch (PrecoAlteradoException ex)
        {
            // The new prices go into the cart, so the next send carries prices that match. This
            // catch precedes the RegraNegocioException one.
            _estado.AtualizarPrecos(ex.NovosPrecos);
            Avisar(ex.Message);
        }
        catch (RegraNegocioException ex)
        {
            Avisar(ex.Message);
        }
        catch (Exception)
        {
            // Any other failure gets a generic message pointing to the counter.
            Avisar("Não foi possível enviar o pedido agora. Tente de novo ou faça o pedido no caixa.");
        }
        finally
        {
            _estado.Enviando = false;
            // After a success the cart was cleared, so the button stays disabled.
            BotaoEnviar.IsEnabled = _estado.TemItens;
        }
    }

    /// <summary>
    /// This runs without being awaited by Enviar_Click, so the print wait does not hold up the send
    /// handler.
    /// </summary>
    private async void MostrarSenha(Pedido pedido)
    {
        _estado.Senha = TotemServico.FormatarSenha(pedido.Senha);
        _estado.SenhaNome = pedido.ClienteNome ?? "";
        _estado.SenhaTotal = "Total R$ " + Numero.Moeda(pedido.Total);
        // The print line depends on whether TotemImpressao is configured.
        _estado.SenhaImpressao = TotemImpressao.Configurada ? "Imprimindo o comprovante…" : "Guarde o número da sua senha.";
        _restante = SegundosSenha;
        _estado.SenhaContagem = $"Voltando ao cardápio em {_restante} s";
        PainelSenha.Visibility = Visibility.Visible;
        _contagem.Start();
        // The cart is cleared right away, while the ticket fields already filled stay on screen.
        _estado.Limpar();

        if (!TotemImpressao.Configurada) return;
        // A null erro means the print succeeded.
        var erro = await TotemImpressao.ImprimirAsync(pedido, _estado.Empresa ?? "");
        // A tela pode já ter voltado ao cardápio durante a impressão.
        if (PainelSenha.Visibility != Visibility.Visible) return;
        _estado.SenhaImpressao = erro == null
            ? "Retire o seu comprovante."
            : "Não foi possível imprimir o comprovante: guarde o número da sua senha.";
    }

    private void NovoPedido_Click(object sender, RoutedEventArgs e) => VoltarAoCardapio();

    /// <summary>
    /// The countdown and the new-order button both call this. Stopping the timer first prevents
    /// extra ticks.
    /// </summary>
    private void VoltarAoCardapio()
    {
        _contagem.Stop();
        PainelSenha.Visibility = Visibility.Collapsed;
        _estado.Limpar();
        Avisar(null);
    }

    private void Avisar(string? texto)
    {
        TextoAviso.Text = texto ?? "";
        // An empty or null text hides the warning area entirely.
        TextoAviso.Visibility = string.IsNullOrEmpty(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    // -----------------------------------------------------------------
    // Saída da equipe
    // -----------------------------------------------------------------
    private void Titulo_Toque(object sender, MouseButtonEventArgs e)
    {
        var agora = DateTime.UtcNow;
        // Cinco toques em até 3 segundos abrem o painel da equipe.
        _toques.RemoveAll(t => (agora - t).TotalSeconds > 3);
        _toques.Add(agora);
        if (_toques.Count < 5) return;
        // Clearing means a sixth tap starts a new count instead of reopening at once.
        _toques.Clear();
        PedirEquipe();
    }

    private void PedirEquipe()
    {
        // If the panel is already open, its typed fields are kept.
        if (PainelEquipe.Visibility == Visibility.Visible) return;
        // Login and error text are cleared together by one chained assignment.
        EquipeLogin.Text = EquipeErro.Text = "";
        EquipeSenha.Clear();
        PainelEquipe.Visibility = Visibility.Visible;
        // The team keyboard starts on the login field, matching the focus below.
        TecladoEquipe.Alvo = EquipeLogin;
        TecladoEquipe.Reiniciar();
        EquipeLogin.Focus();
    }

    /// <summary>
    /// Moving focus between login and password retargets the keyboard. Refocusing the same field
    /// leaves its state alone.
    /// </summary>
    private void EquipeCampo_Foco(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not Control campo || TecladoEquipe.Alvo == campo) return;
        TecladoEquipe.Alvo = campo;
        TecladoEquipe.Reiniciar();
    }

    /// <summary>
    /// Only the password is cleared; the login stays for the next attempt.
    /// </summary>
    private void EquipeVoltar_Click(object sender, RoutedEventArgs e)
    {
        EquipeSenha.Clear();
        PainelEquipe.Visibility = Visibility.Collapsed;
    }

    private async void EquipeEntrar_Click(object sender, RoutedEventArgs e) => await EntrarEquipeAsync();

    private async Task EntrarEquipeAsync()
    {
        // The disabled button guards against repeat attempts from the button, Enter and the
        // keyboard's OK while one is verifying.
        if (!BotaoEntrar.IsEnabled) return;
        var login = EquipeLogin.Text.Trim();
        var senha = EquipeSenha.Password;
        if (login.Length == 0 || senha.Length == 0)
        {
            EquipeErro.Text = "Informe o usuário e a senha.";
            return;
        }
        BotaoEntrar.IsEnabled = false;
        EquipeErro.Text = "Verificando…";
        try
        {
            // Success is a return without an exception. Rejection arrives as
            // RegraNegocioException.
            await Task.Run(() => ManutencaoBanco.AutenticarAdministrador(login, senha));
            // The flag is set before Close so the Closing handler lets the window close.
            _podeFechar = true;
            Close();
        }
        catch (RegraNegocioException ex)
        {
            // A rejected login clears just the password.
            EquipeSenha.Clear();
            EquipeErro.Text = ex.Message;
        }
        catch (Exception ex)
        {
            // Any other exception is shown as a connection problem, with its innermost message.
            EquipeErro.Text = "Sem conexão com o servidor: " + ex.GetBaseException().Message;
        }
        finally
        {
            // The button is re-enabled after every outcome, success included.
            BotaoEntrar.IsEnabled = true;
        }
    }
}
