using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Tela da chave de licença.
///
/// Duas ações para o dono: Instalar chave e Remover. Colar é o caminho normal (a Obveria
/// envia a chave); escolher o arquivo .wclic é o caminho alternativo. O resumo antes de
/// instalar e o aviso do que deixa de funcionar são montados na hora, a partir da chave e do
/// banco desta instalação (o resumo por <see cref="ViewModels.LicencaTextos"/>). A conferência
/// espera 350 ms depois da última digitação.
/// </summary>
public partial class LicencaWindow : Window
{
    /// <summary>Abre a tela e informa se alguma licença foi instalada ou removida.</summary>
    public static bool Abrir()
    {
        // The owner is the active window, or else the main window. It is set only when that window
        // is already loaded; otherwise the dialog opens centred on screen.
        var dono = System.Windows.Application.Current.Windows.OfType<Window>()
                       .FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
        var janela = new LicencaWindow();
        if (dono != null && dono.IsLoaded)
            janela.Owner = dono;
        else
            janela.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        janela.ShowDialog();
        // True only after a successful install or removal, so the caller knows the licence
        // changed.
        return janela._alterou;
    }

    // A leitura da chave e as contagens (banco servidor, via rede) nunca travam a janela.
    private readonly DispatcherTimer _espera = new() { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// Captured once, when the window opens. It is 0 when no user is in the session.
    /// </summary>
    private readonly int _usuarioId = Sessao.Usuario?.Id ?? 0;
    /// <summary>
    /// Every edit and every check raises this. A check applies its result only if the number is
    /// unchanged, so a slower, older check never overwrites a newer one.
    /// </summary>
    private int _versao;
    // A instalação manda o texto que foi conferido, não o que for digitado depois.
    private string _textoConferido = "";
    /// <summary>
    /// Set only when a checked key can still be installed. It is null after Limpar and when the key
    /// is already installed.
    /// </summary>
    private Dominio.Licenciamento.LicencaDados? _conferida;
    /// <summary>
    /// Blocks a second install or removal while one is running.
    /// </summary>
    private bool _ocupado;
    private bool _alterou;

    public LicencaWindow()
    {
        InitializeComponent();
        _espera.Tick += async (_, _) =>
        {
            // Stopped first so that each pause in typing starts exactly one check.
            _espera.Stop();
            await ConferirAsync();
        };
        Loaded += async (_, _) =>
        {
            Chave.Focus();
            await MostrarSituacaoAsync();
        };
        // Stops a pending tick from starting a check after the window has closed.
        Closed += (_, _) => _espera.Stop();
    }

    internal bool Alterou => _alterou;

    internal async Task MostrarSituacaoAsync()
    {
        try
        {
            // Read off the UI thread. Any failure leaves the code text and the Remove button as
            // they were.
            var situacao = await Task.Run(() => Modulos.Licenca);
            if (!situacao.Disponivel) return;
            TextoCodigo.Text = "Código da instalação: " + situacao.CodigoInstalacao;
            // Remove shows only to administrators, and only when there is a licence or a key with
            // a problem.
            BotaoRemover.Visibility = Sessao.EhAdministrador
                                      && (situacao.Licenca != null || situacao.ProblemaDaChave != null)
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
        }
    }

    private void Chave_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Invalidates any check in flight. Restarting the timer makes the check wait for 350 ms of
        // quiet. Blank text starts no check.
        _versao++;
        Limpar();
        _espera.Stop();
        if (string.IsNullOrWhiteSpace(Chave.Text)) return;
        _espera.Start();
    }

    private void Colar_Click(object sender, RoutedEventArgs e)
    {
        string texto;
        // A clipboard failure is treated the same as an empty clipboard.
        try { texto = Copiado(); }
        catch { texto = ""; }

        if (string.IsNullOrWhiteSpace(texto))
        {
            MostrarErro("Não há nada copiado. Copie a chave (ou a mensagem inteira) que a Obveria enviou e clique em Colar de novo.");
            return;
        }

        // This fires TextChanged, but ConferirAsync stops the timer and raises the version again,
        // so a paste is checked at once and only once.
        Chave.Text = texto;
        // Scrolls the box back to the start of the key.
        Chave.CaretIndex = 0;
        _ = ConferirAsync();
    }

    // Lê o que estiver na área de transferência do Windows.
    internal static Func<string> Copiado { get; set; } = () =>
        System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";

    private void Arquivo_Click(object sender, RoutedEventArgs e)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolher o arquivo da chave de licença",
            Filter = "Chave de licença (*.wclic)|*.wclic|Arquivo de texto (*.txt)|*.txt|Todos os arquivos (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialogo.ShowDialog(this) == true)
            AbrirArquivo(dialogo.FileName);
    }

    // Aceita a mensagem inteira e também só a chave; sem chave reconhecida, fica o conteúdo lido.
    internal void AbrirArquivo(string caminho)
    {
        try
        {
            var conteudo = Dominio.Licenciamento.LicencaCodec.LerArquivo(caminho);
            var chave = Dominio.Licenciamento.LicencaCodec.Normalizar(conteudo);
            // With no key recognised, the raw content goes into the box so that the check reports
            // what is wrong with it.
            Chave.Text = !string.IsNullOrEmpty(chave) ? chave : conteudo;
            Chave.CaretIndex = 0;
            _ = ConferirAsync();
        }
        catch (Dominio.RegraNegocioException ex)
        {
            MostrarErro(ex.Message);
        }
        catch (Exception)
        {
            MostrarErro("Não foi possível ler o arquivo. Confira se ele não está aberto em outro programa e tente de novo.");
        }
    }

    /// <summary>
    /// Os módulos opcionais que a instalação tem hoje e esta chave deixaria de liberar, mais
    /// as comandas e os abastecimentos em aberto, contados em separado porque ainda podem ser
    /// cobrados no caixa.
    /// </summary>
    private static IReadOnlyList<string> QueSaem(Dominio.Licenciamento.LicencaDados dados)
    {
        // Only modules active today that the new key does not include.
        var perdidos = Modulos.Todos.Where(m => Modulos.Ativo(m.Chave) && !dados.Inclui(m.Chave)).ToList();
        if (perdidos.Count == 0) return Array.Empty<string>();

        // The first item is always the joined module names. TextoDoQueSai relies on this, and
        // treats every later item as a count.
        var itens = new List<string> { string.Join(", ", perdidos.Select(m => m.Nome)) };

        // Falhou (sem conexão): a confirmação é só um aviso, então segue sem a contagem em vez
        // de travar a instalação da chave.
        try
        {
            using var key = Dados.Banco.Criar();
            // Orders count as open when they are neither Finalizado nor Cancelado. They are
            // counted only if a lost module is "pedidos" or "totem".
            if (perdidos.Any(m => m.Chave is "pedidos" or "totem"))
            {
                var abertas = key.Pedidos.AsNoTracking().Count(p => p.Status != Dominio.StatusPedido.Finalizado && p.Status != Dominio.StatusPedido.Cancelado);
                if (abertas > 0) itens.Add(abertas == 1 ? "1 comanda ou pedido em aberto" : $"{abertas} comandas ou pedidos em aberto");
            }
            if (perdidos.Any(m => m.Chave == "posto"))
            {
                var abertos = new PdvConsultaServico().AbastecimentosPendentes().Count;
                if (abertos > 0) itens.Add(abertos == 1 ? "1 abastecimento pendente" : $"{abertos} abastecimentos pendentes");
            }
        }
        catch
        {
            // confirmação ainda vale sem a contagem
        }

        return itens;
    }

    internal async Task ConferirAsync()
    {
        _espera.Stop();
        var texto = Chave.Text;
        var versao = ++_versao;
        Limpar();
        if (string.IsNullOrWhiteSpace(texto)) return;

        TextoOcupado.Visibility = Visibility.Visible;
        try
        {
            // Checking the key, listing what is lost and looking up the installed key all run off
            // the UI thread.
            var (dados, saem, jaInstalada) = await Task.Run(() =>
            {
                var conferida = Licencas.Conferir(texto);
                return (conferida, QueSaem(conferida), Licencas.JaInstalada(conferida));
            });
            if (versao != _versao) return;

            // Install sends exactly this text, not whatever was typed after the check.
            _textoConferido = texto;
            MostrarResumo(dados, saem, jaInstalada);
        }
        catch (Dominio.RegraNegocioException ex)
        {
            if (versao == _versao) MostrarErro(ex.Message);
        }
        catch (Exception ex)
        {
            if (versao == _versao)
                MostrarErro(FalhaBanco.SemConexao(ex)
                    ? "Sem conexão com o servidor de banco de dados. Confira a rede deste computador e tente de novo."
                    : "Não foi possível conferir a chave agora. Tente de novo em instantes.");
        }
        finally
        {
            // Only the latest check hides the busy text. An outdated one leaves it for the newer
            // check.
            if (versao == _versao) TextoOcupado.Visibility = Visibility.Collapsed;
        }
    }

    private void Limpar()
    {
        // Every screen state starts from here, so install is never left enabled with a stale key.
        _conferida = null;
        _saem = Array.Empty<string>();
        BotaoInstalar.IsEnabled = false;
        CaixaErro.Visibility = TextoOcupado.Visibility =
            CaixaResumo.Visibility = CaixaSaem.Visibility = Visibility.Collapsed;
    }

    internal void MostrarErro(string mensagem)
    {
        Limpar();
        TextoErro.Text = mensagem;
        CaixaErro.Visibility = Visibility.Visible;
    }

    /// <summary>Resumo da chave conferida; o que esta chave deixa de liberar entra como aviso
    /// antes de qualquer decisão.</summary>
    internal void MostrarResumo(Dominio.Licenciamento.LicencaDados dados,
                                System.Collections.Generic.IReadOnlyList<string> saem,
                                bool instalada)
    {
        Limpar();
        // Com ela instalada não há o que instalar: só o resumo.
        _conferida = instalada ? null : dados;
        _saem = saem;
        TituloResumo.Text = instalada
            ? "Esta chave já está instalada nesta loja."
            : "Chave conferida. Confira os dados e clique em Instalar chave.";
        ListaResumo.ItemsSource = ViewModels.LicencaTextos.Resumo(dados);
        CaixaResumo.Visibility = Visibility.Visible;
        if (saem.Count > 0 && !instalada)
        {
            TextoSaem.Text = TextoDoQueSai(saem);
            CaixaSaem.Visibility = Visibility.Visible;
        }

        // Stays off while an install or removal is running.
        BotaoInstalar.IsEnabled = !instalada && !_ocupado;
    }

    private void Ocupar(bool ocupado)
    {
        _ocupado = ocupado;
        BotaoColar.IsEnabled = BotaoArquivo.IsEnabled = BotaoRemover.IsEnabled = !ocupado;
        Chave.IsEnabled = !ocupado;
        // Re-enabled only when a checked key is waiting to be installed.
        BotaoInstalar.IsEnabled = !ocupado && _conferida != null;
    }

    private async void Instalar_Click(object sender, RoutedEventArgs e)
    {
        await InstalarAsync();
    }

    internal async Task<bool> InstalarAsync()
    {
        if (_conferida == null || _ocupado) return false;
        if (!Dialogo.Tentar(Sessao.ExigirAdministrador)) return false;
        // The same warning shown on screen must be confirmed again before anything changes.
        if (_saem.Count > 0
            && !Dialogo.Confirmar(TextoDoQueSai(_saem) + "\n\nInstalar esta chave mesmo assim?"))
            return false;

        // Copied to locals so the background work reads nothing from the window.
        var texto = _textoConferido;
        var usuario = _usuarioId;
        Ocupar(true);
        try
        {
            await Task.Run(() => Licencas.Instalar(texto, usuario));
            _alterou = true;
            Close();
            return true;
        }
        catch (Dominio.RegraNegocioException ex)
        {
            MostrarErro(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // A message from MensagemDaTrava takes priority. Otherwise the wording depends on
            // whether the connection failed.
            MostrarErro(FalhaBanco.MensagemDaTrava(ex) ?? (FalhaBanco.SemConexao(ex)
                ? "Sem conexão com o servidor de banco de dados. A chave não foi instalada. Tente de novo."
                : "Não foi possível instalar a chave agora. Tente de novo em instantes."));
            return false;
        }
        finally
        {
            Ocupar(false);
        }
    }

    private async void Remover_Click(object sender, RoutedEventArgs e)
    {
        await RemoverAsync();
    }

    internal async Task<bool> RemoverAsync()
    {
        if (_ocupado || !Dialogo.Tentar(Sessao.ExigirAdministrador)) return false;
        if (!Dialogo.Confirmar("Remover a chave de licença desta loja?\n\nSem a chave, os módulos opcionais só funcionam enquanto durar o período de avaliação. Vendas, caixa, cadastros, relatórios e backup não param, e nenhum dado é apagado. Para voltar, é só inserir a chave de novo.")) return false;

        var usuario = _usuarioId;
        Ocupar(true);
        try
        {
            await Task.Run(() => Licencas.Remover(usuario));
            _alterou = true;
            Close();
            return true;
        }
        catch (Dominio.RegraNegocioException ex)
        {
            MostrarErro(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            MostrarErro(FalhaBanco.MensagemDaTrava(ex) ?? "Não foi possível remover a chave agora. Tente de novo em instantes.");
            return false;
        }
        finally
        {
            Ocupar(false);
        }
    }

    // O que a chave conferida deixa de liberar (vazio quando nada sai).
    private IReadOnlyList<string> _saem = Array.Empty<string>();

    /// <summary>Texto da faixa que avisa o que a chave nova leva, caso a instalação tenha
    /// algum módulo que ela não libera.</summary>
    private static string TextoDoQueSai(IReadOnlyList<string> saem)
    {
        // Example: with saem = ["A, B", "2 comandas ou pedidos em aberto", "1 abastecimento
        // pendente"], the text ends "Há 2 comandas ou pedidos em aberto e 1 abastecimento
        // pendente: ainda podem ser cobrados no caixa." Callers pass a list that is never empty.
        var aviso = "Com esta chave deixam de funcionar: " + saem[0] + ". "
                    + "As telas saem do menu; nenhum dado é apagado."
                    + (saem.Count > 1 ? " Há " + string.Join(" e ", saem.Skip(1)) + ": ainda podem ser cobrados no caixa." : "");
        return aviso;
    }
}
