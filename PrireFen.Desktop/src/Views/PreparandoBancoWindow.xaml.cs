/*
 * Runs the database preparation on a pool thread while this window shows its progress, and returns
 * how it ended. When the preparation needs consent, it calls Confirmar from that thread. Confirmar
 * posts the question to the screen and blocks until Sim_Click or Nao_Click completes the pending
 * answer through Responder. Terminar then runs on the UI thread. An AtualizacaoBancoException
 * keeps the window open in the failure phase, where the user can retry, install a newer version or
 * close. Any other outcome fills the result fields that Executar returns.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Abre antes da tela de login. Se o banco precisa ser atualizado, pergunta se o usuário
/// confirma, mostra os caixas abertos e os computadores conectados e pede a senha do
/// administrador para a atualização usar.
/// </summary>
public partial class PreparandoBancoWindow : Window
{
    public enum Saida { Pronto, Sair, ErroDeConexao }

    internal delegate ResultadoInicializar Preparo(
        IProgress<string> progresso, Func<SituacaoMigracao, bool> confirmar);

    /// <summary>
    /// Both parameters are optional. By default the preparation is Banco.Inicializar and the
    /// password check is ManutencaoBanco.AutenticarAdministrador.
    /// </summary>
    internal static (Saida Saida, ResultadoInicializar? Resultado, Exception? Erro) Executar(
        Preparo? preparo = null, Func<string, string, int>? autenticar = null)
    {
        var janela = new PreparandoBancoWindow(
            preparo ?? ((p, c) => Banco.Inicializar(p, c)),
            autenticar ?? ManutencaoBanco.AutenticarAdministrador);
        // Comecar must run before the Wait below, because it is what assigns _tarefa.
        janela.Comecar();

        // Se o preparo termina em 400 ms, a janela nem chega a aparecer.
        if (!janela._tarefa!.Wait(400)) janela.ShowDialog();
        else janela.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        // On the quick path, the idle-priority Invoke above lets the Terminar posted by the task
        // run first. A failure that was reached without ever showing the window is therefore shown
        // here.
        if (janela._fase == Fase.Falha && !janela._podeFechar) janela.ShowDialog();
        return (janela._saida, janela._resultado, janela._erroConexao);
    }

    private readonly Preparo _preparo;
    private readonly Func<string, string, int> _autenticar;
    private Task? _tarefa;
    private TaskCompletionSource<bool>? _resposta;
    private SituacaoMigracao? _situacao;
    private Fase _fase;
    /// <summary>
    /// Failed password attempts in this window. Nothing resets it, so the delay keeps growing
    /// across retries.
    /// </summary>
    private int _recusas;
    private bool _podeFechar;
    /// <summary>
    /// Starts as Sair, so closing from the failure phase returns Sair without Terminar ever setting
    /// it.
    /// </summary>
    private Saida _saida = Saida.Sair;
    private ResultadoInicializar? _resultado;
    private Exception? _erroConexao;
    private string? _versaoNova;

    internal PreparandoBancoWindow(Preparo preparo, Func<string, string, int> autenticar)
    {
        InitializeComponent();
        _preparo = preparo;
        _autenticar = autenticar;
        // O X e o Alt+F4 devolvem o mesmo "não" do botão "Agora não".
        Closing += AoFechar;
    }

    /// <summary>
    /// Also called again from Sim_Click to retry after a repeatable failure, which replaces
    /// _tarefa.
    /// </summary>
    internal void Comecar()
    {
        Mostrar(Fase.Espera, "Preparando o banco de dados", "Só um instante.");

        var progresso = new Progresso(this);
        _tarefa = Task.Run(() =>
        {
            ResultadoInicializar? resultado = null;
            Exception? erro = null;
            // Confirmar runs on this pool thread and blocks it while the question is on screen.
            try { resultado = _preparo(progresso, Confirmar); }
            catch (Exception e) { erro = e; }

            // Exceptions are caught above and passed along, so Terminar always runs on the UI
            // thread and never sees an unhandled task fault.
            Dispatcher.BeginInvoke(() => Terminar(resultado, erro));
        });
    }

    private sealed class Progresso(PreparandoBancoWindow janela) : IProgress<string>
    {
        public void Report(string value) =>
            janela.Dispatcher.BeginInvoke(() => janela.TextoEspera.Text = value);
    }

    private void Terminar(ResultadoInicializar? resultado, Exception? erro)
    {
        // Only this exception type keeps the window open. Any other exception becomes
        // ErroDeConexao and closes.
        if (erro is AtualizacaoBancoException falha)
        {
            MostrarFalha(falha);
            return;
        }

        _saida = erro is null ? Saida.Pronto : Saida.ErroDeConexao;
        _resultado = resultado;
        _erroConexao = erro;
        Sair();
    }

    private void Sair()
    {
        // The flag is set before Close so that AoFechar lets the close through. If the window was
        // never shown, Executar simply reads the fields.
        _podeFechar = true;
        if (IsVisible) Close();
    }

    // ----- mostrar uma fase ---------------------------------------------

    private enum Fase { Espera, Confirmar, Falha }

    /// <summary>
    /// Every phase re-enables both buttons and makes Sim visible, undoing what MostrarFalha or a
    /// password check left behind.
    /// </summary>
    private void Mostrar(Fase fase, string titulo, string subtitulo)
    {
        _fase = fase;
        (TextoTitulo.Text, TextoSubtitulo.Text) = (titulo, subtitulo);

        PainelEspera.Visibility = fase == Fase.Espera ? Visibility.Visible : Visibility.Collapsed;
        PainelConfirmar.Visibility = fase == Fase.Confirmar ? Visibility.Visible : Visibility.Collapsed;
        PainelFalha.Visibility = fase == Fase.Falha ? Visibility.Visible : Visibility.Collapsed;
        Rodape.Visibility = fase == Fase.Espera ? Visibility.Collapsed : Visibility.Visible;

        BotaoNao.IsEnabled = BotaoSim.IsEnabled = true;
        BotaoSim.Visibility = Visibility.Visible;
        Icone.Text = fase switch { Fase.Confirmar => "\uE777", Fase.Falha => "\uE7BA", _ => "\uE895" };
    }

    private bool Confirmar(SituacaoMigracao s)
    {
        // Keeps continuations from running inline on the UI thread when Responder completes this
        // answer.
        var resposta = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.BeginInvoke(() =>
        {
            _situacao = s;
            _resposta = resposta;

            Mostrar(Fase.Confirmar, "Atualizar o banco de dados?",
                "Programa versão " + Banco.VersaoCliente);

            var lista = s.CaixasAbertos.Select(c => "Caixa aberto: " + c)
                .Concat(s.OutrasConexoes.Select(c => "Computador conectado: " + c)).ToList();
            // For example, two open registers and one other computer give three lines: the two
            // registers first, then the computer.
            TextoAbertos.Text = lista.Count == 0
                ? "Nenhum outro computador conectado e nenhum caixa aberto."
                : string.Join("\n", lista);

            TextoPasta.Text = "Cópia de segurança em: " + s.PastaBackup;

            // Without an administrator there is no password panel, and Sim answers straight away.
            PainelSenha.Visibility = s.TemAdministrador ? Visibility.Visible : Visibility.Collapsed;
            TextoErroSenha.Text = "";
            Senha.Clear();

            BotaoSim.Content = "Atualizar agora";
            BotaoNao.Content = "Agora não";
            BotaoSim.IsDefault = true;
            if (s.TemAdministrador) Login.Focus();
        });
        // Blocks the calling thread until Responder answers. Called on the UI thread, it would
        // never return, because the posted work above could not run.
        return resposta.Task.GetAwaiter().GetResult();
    }

    // ----- a escolha do usuário -----------------------------------------

    private async void Sim_Click(object sender, RoutedEventArgs e)
    {
        // In the failure phase, Sim either installs the newer version found by MostrarFalha or
        // runs the preparation again.
        if (_fase == Fase.Falha)
        {
            var nova = _versaoNova;
            // Fecha para o instalador trocar os arquivos com o programa parado.
            if (nova is not null) { Atualizador.AplicarEReiniciar(); return; }
            // Reexecuta o preparo.
            Comecar();
            return;
        }

        // No question is pending, for example after Responder has already cleared it.
        if (_resposta is null || _situacao is null) return;
        TextoErroSenha.Text = "";

        if (_situacao.TemAdministrador)
        {
            // Both buttons are off while the password is checked, so no second answer can start
            // meanwhile.
            BotaoSim.IsEnabled = BotaoNao.IsEnabled = false;
            try
            {
                // Confere a senha fora da tela; o id de quem autorizou segue com a situação.
                var login = Login.Text;
                // The values are read on the UI thread so the background lambda never touches
                // controls.
                var senha = Senha.Password;
                var autenticar = _autenticar;
                var situacao = _situacao;
                // The id is stored on the same SituacaoMigracao object that the blocked
                // preparation thread receives once Responder(true) runs.
                situacao.AutorizadoPorId = await Task.Run(() => autenticar(login, senha));
            }
            catch (Exception ex)
            {
                TextoErroSenha.Text = ex is RegraNegocioException
                    ? ex.Message
                    : "Não foi possível conferir a senha: " + ex.GetBaseException().Message;
                Senha.Clear();
                Senha.Focus();

                // Depois de três erros, espera cada vez mais antes do próximo.
                if (++_recusas >= 3) await Task.Delay(Math.Min(_recusas, 10) * 1000);
                // The finally re-enables the buttons only after the delay. The third failure waits
                // 3 s, the fourth 4 s, and from the tenth on 10 s.
                return;
            }
            finally { BotaoSim.IsEnabled = BotaoNao.IsEnabled = true; }
        }

        Responder(true);
    }

    private void Nao_Click(object sender, RoutedEventArgs e)
    {
        // Closing from the failure phase leaves _saida as Sair.
        if (_fase == Fase.Falha) { Sair(); return; }
        Responder(false);
    }

    /// <summary>
    /// The pending answer is cleared before it is completed, so a later click or close finds
    /// nothing to answer.
    /// </summary>
    private void Responder(bool sim)
    {
        var resposta = _resposta;
        _resposta = null;
        _situacao = null;
        Mostrar(Fase.Espera, "Atualizando o banco de dados",
            "Não desligue o computador nem feche o programa.");
        TextoEspera.Text = sim ? "Começando..." : "Cancelando...";
        resposta?.TrySetResult(sim);
    }

    // ----- quando não deu certo -----------------------------------------

    private async void MostrarFalha(AtualizacaoBancoException f)
    {
        // Both ProgramaAntigo and BancoMaisNovo map to the same request to update the program.
        // Unlisted reasons get a generic message.
        var (titulo, texto) = f.Motivo switch
        {
            MotivoAtualizacaoBanco.Cancelada =>
                ("Banco de dados não atualizado", "Esta versão do programa só abre depois da atualização."),
            MotivoAtualizacaoBanco.Ocupado =>
                ("Outro computador está com a vez", "Aguarde e tente de novo."),
            MotivoAtualizacaoBanco.ProgramaAntigo or MotivoAtualizacaoBanco.BancoMaisNovo =>
                ("Este programa precisa ser atualizado", "O banco da loja já está na versão nova."),
            MotivoAtualizacaoBanco.Interrompida =>
                ("A atualização foi interrompida", "A conexão com o servidor caiu."),
            _ => ("O banco de dados não foi atualizado", "Seus dados estão seguros."),
        };
        Mostrar(Fase.Falha, titulo, texto);
        TextoFalha.Text = f.Message;
        BotaoSim.Content = "Tentar de novo";
        BotaoNao.Content = "Fechar o programa";

        // A repeatable failure keeps "Tentar de novo", which calls Comecar again.
        if (f.PodeRepetir) return;

        // Sem como repetir, a saída é instalar outra versão do programa.
        BotaoSim.Visibility = Visibility.Collapsed;

        // Null here means no newer version is available, and the Sim button stays hidden.
        _versaoNova = await Atualizador.VerificarAsync();
        // Se a janela saiu da falha enquanto a verificação respondia, o botão não volta.
        if (_versaoNova is null || _fase != Fase.Falha) return;
        BotaoSim.Content = "Instalar a versão " + _versaoNova;
        BotaoSim.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The X and Alt+F4 follow the phase. During the question they mean "no", during the wait they
    /// are refused, and after a failure they close with Sair.
    /// </summary>
    private void AoFechar(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_podeFechar) return;
        if (_fase == Fase.Confirmar)
        {
            e.Cancel = true;
            Responder(false);
        }
        else if (_fase == Fase.Espera)
        {
            e.Cancel = true; // a atualização já começou; cancelar aqui deixaria o banco no meio
        }
        else
        {
            // Setting the flag also stops Executar from showing the dialog again.
            _podeFechar = true; // falha: fecha como o botão "Fechar o programa"
        }
    }
}
