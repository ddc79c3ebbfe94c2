/*
 * Drives installing, managing and removing this computer's database server for the current
 * edition, in a WPF window. The constructor reads the saved server state. If there is one, the
 * window opens on the management view; if not, it opens on the install form. The Modo field tracks
 * which panel set is shown: Instalar, Instalando, Concluido or Gerenciar. Heavy work runs on
 * Task.Run, either directly or through Operar, and _ocupado blocks closing until it ends; progress
 * text comes back through Progress<string> into Log. _estado is the state every action reads: it
 * is replaced after an install, re-read after a password change and cleared after a removal.
 * E.BancoNaRede decides which server controls, firewall options and texts appear.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrireFen.Dados.Servicos;
using PrireFen.Dados;
using PrireFen.Dominio;
using PrireFen.Servidor.Instalacao;

namespace PrireFen.Servidor;

public partial class JanelaServidor : Window
{
    /// <summary>
    /// Principal_Click acts only in Instalar. Operar refreshes the status only in Gerenciar.
    /// CampoPasta_TextChanged re-checks the install warnings only in Instalar.
    /// </summary>
    private enum Modo { Instalar, Instalando, Concluido, Gerenciar }

    private Modo _modo;
    /// <summary>
    /// Null means nothing is installed, so the window offers the install form; non-null enables the
    /// management actions. It is set from EstadoServidor.Ler or the install result, and set back to
    /// null after a successful removal.
    /// </summary>
    private EstadoServidor? _estado;
    /// <summary>
    /// Whether TxtSenha shows the real password; MostrarConexao sets it back to hidden each time it
    /// runs.
    /// </summary>
    private bool _senhaVisivel;
    /// <summary>
    /// Set while a background operation runs; the Closing handler and Principal_Click both check
    /// it.
    /// </summary>
    private bool _ocupado;

    /// <summary>
    /// Backup target inside the edition's folder under the public Documents; FazerBackup writes
    /// here and the removal messages show it.
    /// </summary>
    private static string PastaBackups => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
        E.PastaDocumentos, "Backups");

    /// <summary>
    /// Reads Edicao.Atual again on every access; every member below uses it for names, ports and
    /// folders.
    /// </summary>
    private static Edicao E => Edicao.Atual;

    public JanelaServidor()
    {
        // Must run first, because every following call reads or writes named controls from the
        // XAML.
        InitializeComponent();
        AplicarEdicao();
        // The subtitle shows the embedded database version when VersaoEmbutida returns one, and a
        // generic caption when it returns null or an empty string.
        var versao = InstaladorServidor.VersaoEmbutida();
        Subtitulo.Text = string.IsNullOrEmpty(versao)
            ? "Instalação do banco de dados"
            : $"Banco de dados: {versao}";
        // Closing is cancelled, with a notice, while a background operation runs, so the window
        // can't close halfway through an install, removal or Operar call.
        Closing += (_, e) =>
        {
            if (!_ocupado) return;
            e.Cancel = true;
            MessageBox.Show(this, "Aguarde o término da operação.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
        };

        // The stored state alone picks the start view: found means Gerenciar, absent means
        // Instalar.
        _estado = EstadoServidor.Ler(E);
        if (_estado != null) MostrarGerenciar();
        else MostrarInstalar();
    }

    /// <summary>Escolhe os textos e os controles conforme o que está sendo instalado.</summary>
    private void AplicarEdicao()
    {
        // Texts that carry the edition name are set for both kinds of edition before the early
        // return below.
        Title = $"{E.Nome} — Instalação";
        TxtNome.Text = E.Nome;
        TituloInstalar.Text = $"Instalar o {E.Nome} neste computador";
        TxtDadosExistentes.Text = $"Esta pasta já tem os dados de uma instalação anterior do {E.Nome}.";
        TxtOrfao.Text = $"Existe um serviço {E.NomeServico} de uma instalação incompleta. Remova-o antes de instalar (os dados não são apagados).";
        BotaoInstalarCliente.Content = $"Instalar o {E.Nome} neste computador";

        // Editions with a network database keep the XAML layout; the rest of the method applies
        // only when the database stays on this computer.
        if (E.BancoNaRede) return;

        TextoInstalar.Text =
            $"Instala o {E.Nome} neste computador. Não emite nota fiscal. Cartão e Pix são anotados à mão.";

        // Sem banco na rede: nada de opções de servidor.
        foreach (System.Windows.UIElement c in new System.Windows.UIElement[]
        {
            GradePortaPasta, OpFirewall, OpInstalarPrograma, OpEsteComputador, AvisoSeguranca,
            CartaoConexao, TextoOutrosComputadores, BotaoSalvarArquivo, BotaoTrocarSenha,
            BotaoIniciar, BotaoParar, BotaoReiniciar
        })
            c.Visibility = Visibility.Collapsed;

        // With the options hidden, these fixed values are what Principal_Click reads: no firewall
        // rule for the database port, install the program, configure this computer.
        OpFirewall.IsChecked = false;
        OpInstalarPrograma.IsChecked = true;
        OpEsteComputador.IsChecked = true;
        // Consertar is the local edition's repair action; the network edition uses Reparar
        // instead, which AtualizarStatus shows.
        BotaoConsertar.Visibility = Visibility.Visible;
        BotaoRemover.Content = $"Remover o {E.Nome}…";
        TextoPronto.Visibility = Visibility.Visible;
    }

    // --- Modos ----------------------------------------------------------------

    private void MostrarInstalar(bool manterCampos = false)
    {
        // Setting the mode before the field updates matters: setting CampoPasta.Text raises
        // TextChanged, and that handler only acts in Instalar.
        _modo = Modo.Instalar;
        PainelInstalar.Visibility = Visibility.Visible;
        PainelProgresso.Visibility = PainelConexao.Visibility = Visibility.Collapsed;

        // manterCampos is true when Voltar returns here after a failed install, so typed values
        // survive; a blank field is still refilled.
        if (!manterCampos || string.IsNullOrWhiteSpace(CampoPorta.Text))
        {
            try
            {
                // Uses the command-line port if one was given, otherwise SugerirPorta starting
                // from the edition's default. If the suggestion throws, the plain default port is
                // used.
                CampoPorta.Text = (App.PortaLinhaDeComando
                    ?? Ferramentas.SugerirPorta(E.PortaBanco)).ToString();
            }
            catch { CampoPorta.Text = E.PortaBanco.ToString(); }
        }
        // Uses the command-line folder when given, otherwise the edition's default data folder;
        // this step has no fallback for exceptions.
        if (!manterCampos || string.IsNullOrWhiteSpace(CampoPasta.Text))
            CampoPasta.Text = App.PastaLinhaDeComando
                              ?? OpcoesInstalacao.Para(E).PastaDados;
        BotaoPrincipal.Content = "Instalar";
        BotaoPrincipal.Visibility = Visibility.Visible;
        BotaoFechar.Content = "Cancelar";
        BotaoFechar.IsEnabled = true;
        // For the network edition, the checkbox appears only when a client setup is embedded. For
        // the local edition it stays hidden, and Principal_Click installs the program without
        // reading it.
        OpInstalarPrograma.Visibility = E.BancoNaRede && TemProgramaEmbutido()
            ? Visibility.Visible : Visibility.Collapsed;

        // Runs here as well because the TextChanged handler skips while the window is not yet
        // loaded.
        AtualizarAvisosInstalacao();
    }

    private void CampoPasta_TextChanged(object sender, TextChangedEventArgs e)
    {
        // IsLoaded is false during the constructor, so the text assignments there don't run the
        // checks; MostrarInstalar runs them itself at its end.
        if (IsLoaded && _modo == Modo.Instalar) AtualizarAvisosInstalacao();
    }

    /// <summary>
    /// Avisos do formulário de instalação: a pasta escolhida já tem um banco (oferece reaproveitar)
    /// e sobrou o serviço do Windows de uma instalação incompleta (oferece remover).
    /// </summary>
    private void AtualizarAvisosInstalacao()
    {
        // An empty or whitespace-only path skips the lookup, so the existing-data warning stays
        // hidden.
        var pasta = CampoPasta.Text.Trim();
        int? existente = null;
        // A non-null result from BancoExistente means the folder already holds data. Any exception
        // leaves existente null, so the warning is hidden.
        try { if (pasta.Length > 0) existente = InstaladorServidor.BancoExistente(pasta); }
        catch { /* caminho inválido: o instalador recusa ao validar a pasta */ }
        // Principal_Click reads this Visibility to decide ReaproveitarDados, so reuse only applies
        // while the warning is showing for the current folder.
        AvisoDadosExistentes.Visibility = existente != null ? Visibility.Visible : Visibility.Collapsed;

        bool orfao;
        // A leftover service only counts as orphaned when there is no saved state; if the lookup
        // throws, it is treated as not orphaned.
        try { orfao = _estado == null && InstaladorServidor.ServicoExiste(E); }
        catch { orfao = false; }
        AvisoOrfao.Visibility = orfao ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Disables Fechar and hides the action buttons; whoever calls this must enable Fechar again,
    /// as the catch in Principal_Click and the finally in Remover_Click do.
    /// </summary>
    private void MostrarProgresso(string titulo)
    {
        _modo = Modo.Instalando;
        PainelInstalar.Visibility = PainelConexao.Visibility = Visibility.Collapsed;
        PainelProgresso.Visibility = Visibility.Visible;
        TituloProgresso.Text = titulo;
        Barra.IsIndeterminate = true;
        Barra.Visibility = Visibility.Visible;
        // The log is cleared for each operation, so it only shows the current install or removal.
        Log.Clear();
        BotaoPrincipal.Visibility = BotaoSecundario.Visibility = Visibility.Collapsed;
        BotaoFechar.IsEnabled = false;
    }

    /// <summary>
    /// Dereferences _estado with !, so call it only after _estado has been set.
    /// </summary>
    private void MostrarConexao(bool recemInstalado)
    {
        // Concluido right after an install, Gerenciar otherwise; Operar refreshes the status only
        // in Gerenciar.
        _modo = recemInstalado ? Modo.Concluido : Modo.Gerenciar;
        PainelInstalar.Visibility = PainelProgresso.Visibility = Visibility.Collapsed;
        PainelConexao.Visibility = Visibility.Visible;
        BotaoPrincipal.Visibility = Visibility.Collapsed;
        BotaoFechar.Content = "Fechar";
        BotaoFechar.IsEnabled = true;

        // O nome sempre funciona; os IPs são só complemento (mudam com o roteador).
        var ips = Ferramentas.IpsRedeLocal();
        // Shows the machine name, then each LAN IP separated by "   ou   ". With no IPs it shows a
        // hint to connect to the network instead.
        TxtIp.Text = Environment.MachineName
                     + (ips.Count > 0 ? "   ou   " + string.Join("   ou   ", ips) : "   (sem rede local — conecte o computador à rede)");
        TxtPorta.Text = _estado!.Porta.ToString();
        TxtBanco.Text = _estado.Banco;
        TxtUsuario.Text = _estado.Usuario;
        // The password is masked again whenever this view is rebuilt, and the Copiar label is
        // reset.
        _senhaVisivel = false;
        TxtSenha.Text = "••••••••••••••••";
        BotaoMostrar.Content = "Mostrar";
        BotaoCopiar.Content = "Copiar";
        BotaoInstalarCliente.Visibility = E.BancoNaRede && TemProgramaEmbutido()
            ? Visibility.Visible : Visibility.Collapsed;
        // Only the local edition uses TextoPronto. After an install it points to the maintenance
        // shortcut; when managing, it shows the data folder and the backup folder.
        if (!E.BancoNaRede)
            TextoPronto.Text = recemInstalado
                ? $"Pronto. O {E.Nome} está sendo instalado e abre sozinho. " +
                  $"Para manutenção, use o atalho \"{E.AtalhoManutencao}\" no menu Iniciar."
                : $"Dados em {_estado.PastaDados}. " +
                  $"Cópias de segurança em {ConfigLocal.PastaPadraoBackupsDe(E)}.";
    }

    private void MostrarGerenciar()
    {
        // MostrarConexao(false) sets _modo to Gerenciar, so later Operar calls refresh this
        // status.
        MostrarConexao(false);
        PainelGerenciar.Visibility = Visibility.Visible;
        AtualizarStatus();
    }

    private void AtualizarStatus()
    {
        // A null status means the Windows service was not found; each status text below and each
        // button state depend on it.
        var status = InstaladorServidor.StatusServico(E);
        var rodando = status == System.ServiceProcess.ServiceControllerStatus.Running;

        TituloConexao.Text = status switch
        {
            null => E.BancoNaRede
                ? "Serviço do Windows não encontrado — clique em \"Reparar serviço\""
                : "O banco de dados não está instalado — clique em \"Consertar\"",
            System.ServiceProcess.ServiceControllerStatus.Stopped => "Servidor parado",
            System.ServiceProcess.ServiceControllerStatus.Running => "Servidor funcionando",
            _ => $"Servidor: {status}"
        };

        // Brush names are resolved from the window's resources; the dot uses Primaria only while
        // the service is Running.
        Bolinha.Background = (Brush)FindResource(rodando ? "Primaria" : "Perigo");
        // Start is enabled only for a service that exists and isn't running; Stop is enabled only
        // while it is running.
        BotaoIniciar.IsEnabled = !rodando && status != null;
        BotaoParar.IsEnabled = rodando;
        // Reparar appears only in the network edition when the service is missing.
        BotaoReparar.Visibility = status == null && E.BancoNaRede
            ? Visibility.Visible : Visibility.Collapsed;

        // The database update is offered only in the network edition. It also needs an embedded
        // version string that differs from the installed one while VersaoPrincipal returns the
        // same value for both.
        var versaoNova = InstaladorServidor.VersaoEmbutida();
        BotaoAtualizar.Visibility =
            !string.IsNullOrEmpty(versaoNova)
            && versaoNova != _estado!.VersaoPostgres
            && InstaladorServidor.VersaoPrincipal(versaoNova)
               == InstaladorServidor.VersaoPrincipal(_estado.VersaoPostgres)
            && E.BancoNaRede ? Visibility.Visible : Visibility.Collapsed;

        // Atualização do programa: só quando o banco fica só neste computador
        // e o instalador embutido traz uma versão mais nova (ou o programa ainda não está instalado).
        var novo = VersaoProgramaEmbutido();
        // VersaoProgramaEmbutido is this assembly's version when a client setup is embedded;
        // VersaoProgramaInstalado reads the installed executable, or gives null.
        var atual = VersaoProgramaInstalado();
        BotaoAtualizarPrograma.Visibility = !E.BancoNaRede && novo != null && (atual == null || novo > atual)
            ? Visibility.Visible : Visibility.Collapsed;
        // ToString(3) keeps major.minor.build for the label.
        BotaoAtualizarPrograma.Content = atual == null
            ? $"Instalar o {E.Nome}"
            : $"Atualizar para a versão {novo?.ToString(3)}";
        // The label uses the last space-separated word of the embedded version string.
        BotaoAtualizar.Content = $"Atualizar para {versaoNova.Split(' ').LastOrDefault()}";

        // A negative size from TamanhoPasta leaves the size out. Otherwise bytes are divided twice
        // by 1024 and shown with no decimals, e.g. 524288000 bytes becomes "500 MB".
        var tam = Ferramentas.TamanhoPasta(_estado!.PastaDados);
        // The last clause depends on the edition. The network edition reports whether the firewall
        // was opened. The local edition reports the mobile port range, from mp to mp +
        // PortasMobile - 1, e.g. mp 5000 with 3 ports shows "5000 a 5002".
        TxtDetalhes.Text =
            $"{_estado.VersaoPostgres}\n" +
            $"Serviço do Windows: {E.NomeServico} (inicia junto com o computador)\n" +
            $"Dados: {_estado.PastaDados}" + (tam >= 0 ? $"  ({tam / 1024.0 / 1024:N0} MB)" : "") + "\n" +
            $"Instalado em {_estado.InstaladoEm:dd/MM/yyyy HH:mm}" +
            (E.BancoNaRede
                ? (_estado.FirewallBanco ? " · firewall liberado para a rede local" : " · firewall NÃO configurado")
                : " · banco só neste computador" + (_estado.PortaFirewallMobile is int mp
                    ? $" · celular nas portas {mp} a {mp + E.PortasMobile - 1}"
                    : ""))
            + "\nConexões criptografadas (TLS) e senhas fortes geradas automaticamente.";
    }

    // --- Ações ----------------------------------------------------------------

    private async void Principal_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks outside the install form or while an operation is running.
        if (_modo != Modo.Instalar || _ocupado) return;

        // The port must parse and lie between 1024 and 65535, so "80" or "70000" is refused before
        // anything runs.
        if (!int.TryParse(CampoPorta.Text, out var portaDigitada) || portaDigitada is < 1024 or > 65535)
        {
            MessageBox.Show(this, "Informe uma porta entre 1024 e 65535.", Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Starts from the edition defaults and overrides, with a `with` copy, only what the form
        // decides.
        var padrao = OpcoesInstalacao.Para(E);
        var opcoes = padrao with
        {
            Porta = portaDigitada,
            PastaDados = CampoPasta.Text.Trim(),
            LiberarFirewall = E.BancoNaRede && OpFirewall.IsChecked == true,
            PortaMobile = (!E.BancoNaRede || OpFirewall.IsChecked == true) ? padrao.PortaMobile : null,
            ConfigurarEsteComputador = OpEsteComputador.IsChecked == true,
            ReaproveitarDados = AvisoDadosExistentes.Visibility == Visibility.Visible
                                && OpReaproveitar.IsChecked == true,
            ConfirmarAtualizacao = s => Dispatcher.Invoke(() => ConfirmarAtualizacao(s)),
        };
        // Needs an embedded setup. The local edition always installs it; the network edition
        // installs it only when the visible checkbox is checked.
        var instalarPrograma = TemProgramaEmbutido()
                               && (!E.BancoNaRede
                                   || (OpInstalarPrograma.IsChecked == true
                                       && OpInstalarPrograma.Visibility == Visibility.Visible));

        // Both calls run on the UI thread before the await, so no close can get in between showing
        // progress and setting _ocupado.
        MostrarProgresso("Instalando…");
        _ocupado = true;
        // Progress<string> is created on the UI thread, so reports from the worker are posted back
        // to it and can touch Log.
        var progresso = new Progress<string>(m =>
        {
            Log.AppendText(m + Environment.NewLine);
            Log.ScrollToEnd();
        });

        try
        {
            // The installer runs on the thread pool, and the await resumes on the UI thread for
            // the updates that follow.
            var resultado = await Task.Run(() => new InstaladorServidor(E, progresso).Instalar(opcoes));
            // From here the new state drives MostrarConexao and any later Voltar.
            _estado = resultado.Estado;
            Auditoria.Registrar(null, "Servidor instalado",
                $"{resultado.Estado.VersaoPostgres} · porta {resultado.Estado.Porta} · " +
                $"computador {Environment.MachineName}", "Desktop");
            // MostrarConexao sets its own title; the line after replaces it with the install
            // result.
            MostrarConexao(recemInstalado: true);
            TituloConexao.Text = !E.BancoNaRede
                ? "Pronto."
                : instalarPrograma
                    ? $"Instalado! O {E.Nome} está sendo aberto."
                    : "Servidor instalado com sucesso!";
            // The local edition gets the maintenance copy and Start-menu shortcut; failures there
            // are only written to the log.
            if (!E.BancoNaRede) PrepararManutencao();
            // The management panel stays hidden in Concluido; it appears on a later start, when
            // the constructor finds the saved state.
            PainelGerenciar.Visibility = Visibility.Collapsed;

            // Non-fatal installer warnings are shown together, separated by blank lines.
            if (resultado.Avisos.Count > 0)
                MessageBox.Show(this, string.Join("\n\n", resultado.Avisos), Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);

            // The client setup is launched only after the server is installed; errors from the
            // launch show a warning and leave the install as done.
            if (instalarPrograma && TemProgramaEmbutido())
            {
                Log.AppendText($"Abrindo o instalador do programa {E.Nome}...{Environment.NewLine}");
                AbrirInstaladorPrograma();
            }
        }
        catch (Exception ex)
        {
            // On failure the progress panel stays with the error appended. Voltar then returns to
            // the form with the typed fields kept, or to management if a state already existed.
            Barra.Visibility = Visibility.Collapsed;
            TituloProgresso.Text = "A instalação não foi concluída";
            Log.AppendText(Environment.NewLine + $"ERRO: {ex.Message}{Environment.NewLine}");
            Log.ScrollToEnd();
            BotaoFechar.IsEnabled = true;
            BotaoFechar.Content = "Fechar";
            BotaoSecundario.Content = "Voltar";
            BotaoSecundario.Visibility = Visibility.Visible;
        }
        finally { _ocupado = false; }
    }

    /// <summary>
    /// Returns true only on Yes; the default button is No.
    /// </summary>
    private bool ConfirmarAtualizacao(SituacaoMigracao s)
    {
        // Lists open cash registers first, then other connected computers; the message shows at
        // most 12 entries.
        var ocupados = s.CaixasAbertos.Select(c => $"Caixa aberto: {c}")
            .Concat(s.OutrasConexoes.Select(c => $"Computador conectado: {c}")).ToList();
        var msg = "Os dados encontrados são de uma versão anterior e precisam ser atualizados. " +
                  $"É feita uma cópia de segurança antes, em:\n{s.PastaBackup}\n\n" +
                  "Depois da atualização, os outros computadores só voltam a gravar quando também forem atualizados." +
                  (ocupados.Count > 0 ? "\n\nEm uso agora:\n" + string.Join("\n", ocupados.Take(12)) : "") +
                  "\n\nAtualizar agora?";
        return MessageBox.Show(this, msg, Title, MessageBoxButton.YesNo,
                   MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Voltar after a failed install or removal; _estado decides which view comes back.
    /// </summary>
    private void Secundario_Click(object sender, RoutedEventArgs e)
    {
        BotaoSecundario.Visibility = Visibility.Collapsed;
        if (_estado != null) MostrarGerenciar();
        else MostrarInstalar(manterCampos: true);
    }

    private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Folder picker for the data folder.
    /// </summary>
    private void EscolherPasta_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pasta onde ficarão os dados do banco (disco local, com espaço)"
        };
        if (dlg.ShowDialog(this) != true) return;
        // A folder that already holds a database is used as chosen. Any other gets a subfolder
        // named E.Pasta plus "-banco", e.g. D:\Dados becomes D:\Dados\<Pasta>-banco.
        CampoPasta.Text = InstaladorServidor.BancoExistente(dlg.FolderName) != null
            ? dlg.FolderName
            : Path.Combine(dlg.FolderName, E.Pasta + "-banco");
    }

    /// <summary>
    /// Removes only the leftover service, after a confirmation whose default is No.
    /// </summary>
    private async void RemoverOrfao_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                $"Remover o serviço \"{E.NomeServico}\" que sobrou de uma instalação anterior?\n\n" +
                "Os arquivos de dados NÃO são apagados (podem ser reaproveitados na nova instalação).",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Operar shows any error; the warnings are re-checked afterwards whether the removal
        // worked or not.
        await Operar("Não foi possível remover o serviço",
            () => InstaladorServidor.RemoverServicoOrfao(E));
        AtualizarAvisosInstalacao();
    }

    private void Mostrar_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between the stored password and the mask; a null password shows
        // "(indisponível)".
        _senhaVisivel = !_senhaVisivel;
        TxtSenha.Text = _senhaVisivel ? _estado?.SenhaApp ?? "(indisponível)" : "••••••••••••••••";
        BotaoMostrar.Content = _senhaVisivel ? "Ocultar" : "Mostrar";
    }

    private void Copiar_Click(object sender, RoutedEventArgs e)
    {
        var senha = _estado?.SenhaApp;
        // Does nothing when the password can't be read.
        if (senha == null) return;
        try
        {
            // Clipboard.SetText throws while another process holds the clipboard; that case shows
            // a retry notice. "Copiado ✓" stays until MostrarConexao resets it.
            Clipboard.SetText(senha);
            BotaoCopiar.Content = "Copiado ✓";
        }
        catch { MessageBox.Show(this, "A área de transferência está em uso. Tente de novo.", Title, MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    private void SalvarArquivo_Click(object sender, RoutedEventArgs e)
    {
        var senha = _estado?.SenhaApp;
        // Needs a readable password and at least one LAN IP; either missing stops before any
        // dialog opens.
        if (senha == null) return;

        var ips = Ferramentas.IpsRedeLocal();
        if (ips.Count == 0)
        {
            MessageBox.Show(this, "Este computador não está conectado a uma rede local. " +
                                  "Conecte-o à rede da loja e tente de novo.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"conexao-{Environment.MachineName.ToLowerInvariant()}.sccon",
            Filter = $"Arquivo de conexão {E.Nome} (*.sccon)|*.sccon",
            Title = "Salvar arquivo de conexão (ex.: num pendrive)"
        };
        if (dlg.ShowDialog(this) != true) return;

        // Nome do computador por último: funciona mesmo se o IP mudar.
        var hosts = string.Join(",", ips.Append(Environment.MachineName));
        // Host list, port, database, user and password all go to ArquivoConexao.Salvar.
        ArquivoConexao.Salvar(dlg.FileName, hosts, _estado.Porta, _estado.Banco, _estado.Usuario, senha);
        MessageBox.Show(this,
            $"Arquivo salvo.\n\nLeve-o até cada caixa e importe na tela de conexão do {E.Nome}.\n\n" +
            "IMPORTANTE: o arquivo contém a senha do banco. Apague-o do pendrive depois de usar.\n" +
            "Se ele for perdido, use \"Trocar senha do banco\" e gere um arquivo novo.\n\n" +
            "Dica: configure no roteador um IP fixo para este computador.",
            Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// True when the assembly embeds the "cliente-setup.exe" resource; the stream is only opened to
    /// test for it and then disposed.
    /// </summary>
    private static bool TemProgramaEmbutido()
    {
        using var stream = typeof(JanelaServidor).Assembly.GetManifestResourceStream("cliente-setup.exe");
        return stream != null;
    }

    /// <summary>Copia o instalador do caixa embutido para uma pasta do sistema.</summary>
    private static string ExtrairInstaladorPrograma()
    {
        // Throws FalhaInstalacao when the resource is missing. Otherwise it copies the resource
        // into the protected folder, where File.Create replaces any earlier copy named
        // E.SetupDoPrograma.
        using var stream = typeof(JanelaServidor).Assembly.GetManifestResourceStream("cliente-setup.exe")
                           ?? throw new FalhaInstalacao("O instalador do programa não está embutido nesta versão.");
        var pasta = PastaInstalador();
        // Permissions are applied before the setup file is written, so the new file is created
        // inside the restricted folder.
        ProtegerPastaInstalador(pasta);
        var destino = Path.Combine(pasta, E.SetupDoPrograma);
        using (var saida = File.Create(destino))
            stream.CopyTo(saida);
        return destino;
    }

    /// <summary>
    /// Shared by ExtrairInstaladorPrograma and PrepararManutencao: E.Pasta\instalador under
    /// CommonApplicationData.
    /// </summary>
    private static string PastaInstalador() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        E.Pasta, "instalador");

    /// <summary>
    /// A pasta fica em ProgramData, que os usuários comuns conseguem gravar. Aqui só
    /// Administradores e o sistema gravam; os demais usuários só leem e executam.
    /// </summary>
    private static void ProtegerPastaInstalador(string pasta)
    {
        // CreateDirectory does nothing when the folder already exists, so the protection can run
        // again on every call.
        Directory.CreateDirectory(pasta);
        var icacls = Path.Combine(Environment.SystemDirectory, "icacls.exe");
        // Primeiro os Administradores passam a ser os donos; /reset refaz as ACEs herdadas
        // antes de trocar as permissões.
        Ferramentas.ExecutarOuFalhar(icacls,
            [pasta, "/setowner", "*S-1-5-32-544", "/T", "/C", "/Q"],
            "proteger a pasta do instalador");
        Ferramentas.ExecutarOuFalhar(icacls, [pasta, "/reset", "/T", "/C", "/Q"],
            "proteger a pasta do instalador");
        // /inheritance:r removes inherited entries and /grant:r replaces explicit ones, so only
        // the three grants below remain. (OI)(CI) makes each grant also apply to files and
        // subfolders created later.
        Ferramentas.ExecutarOuFalhar(icacls,
            [
                pasta,
                "/inheritance:r",
                "/grant:r", "*S-1-5-32-544:(OI)(CI)F",   // Administradores (SID, é igual em qualquer idioma)
                "/grant:r", "*S-1-5-18:(OI)(CI)F",       // SYSTEM
                "/grant:r", "*S-1-5-32-545:(OI)(CI)RX"   // Usuários: só ler e executar
            ],
            "proteger a pasta do instalador");
    }

    /// <summary>Copia este programa para o ProgramData e cria o atalho de manutenção.</summary>
    private void PrepararManutencao()
    {
        // Best effort: any failure is written to the log, and the install still counts as done.
        try
        {
            var pasta = PastaInstalador();
            ProtegerPastaInstalador(pasta);
            // The copy comes from the running executable; a null ProcessPath goes to the catch.
            var atual = Environment.ProcessPath
                        ?? throw new InvalidOperationException("caminho do instalador desconhecido");
            // The copy is named E.Instalador, sits in the protected folder and is what the
            // shortcut opens. The copy is skipped when this process is already running from there.
            var destino = Path.Combine(pasta, E.Instalador);
            // Copiar um EXE que está rodando daria "arquivo em uso" — e a cópia já é a versão atual.
            if (!string.Equals(Path.GetFullPath(atual), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase))
                File.Copy(atual, destino, overwrite: true);

            // Atalho sem dependência de referência COM/P-Invoke: WScript.Shell via dynamic.
            var atalho = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                E.AtalhoManutencao + ".lnk");
            // A null ProgID lookup throws InvalidOperationException, which the catch below logs.
            dynamic shell = Activator.CreateInstance(
                Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell indisponível"))!;
            dynamic lnk = shell.CreateShortcut(atalho);
            // The shortcut starts the copy inside the protected folder, with that folder as its
            // working directory.
            lnk.TargetPath = destino;
            lnk.WorkingDirectory = pasta;
            lnk.Description = E.AtalhoManutencao;
            lnk.Save();
        }
        catch (Exception ex)
        {
            // GetBaseException gives the innermost message, which for a COM call is usually the
            // one that names the real cause.
            Log.AppendText($"Atalho de manutenção não criado: {ex.GetBaseException().Message}{Environment.NewLine}");
        }
    }

    /// <summary>
    /// Deletes only the Start-menu shortcut; the copied files in ProgramData stay. Errors are
    /// ignored.
    /// </summary>
    private static void RemoverManutencao()
    {
        try
        {
            File.Delete(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                E.AtalhoManutencao + ".lnk"));
        }
        catch { }
    }

    /// <summary>Versão do instalador do caixa embutido neste servidor (null se não houver).</summary>
    private static Version? VersaoProgramaEmbutido() =>
        TemProgramaEmbutido() ? typeof(JanelaServidor).Assembly.GetName().Version : null;

    /// <summary>Versão atualmente instalada neste computador (null se ainda não instalado).</summary>
    private static Version? VersaoProgramaInstalado()
    {
        // Any failure while reading the version counts as not installed.
        try
        {
            // O programa fica na pasta `current` dentro da pasta do pacote.
            var exe = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                E.PackId, "current", E.Executavel + ".exe");
            if (!File.Exists(exe)) return null;
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
            // Only major.minor.build are kept; the revision from the file is dropped.
            return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
        }
        catch { return null; }
    }

    /// <summary>Abre o instalador do programa embutido.</summary>
    private void AtualizarPrograma_Click(object sender, RoutedEventArgs e) => AbrirInstaladorPrograma();

    /// <summary>
    /// Local edition repair. It recreates a missing service or restarts an existing one, then opens
    /// the mobile ports in the firewall again and saves the result.
    /// </summary>
    private async void Consertar_Click(object sender, RoutedEventArgs e)
    {
        if (_estado == null) return;
        // The lambda works on this fixed object, because _estado is a field that other code may
        // reassign.
        var estado = _estado;
        if (await Operar("Não foi possível consertar", () =>
        {
            var instalador = new InstaladorServidor(E);
            if (InstaladorServidor.StatusServico(E) == null)
                instalador.RepararServico(estado);
            else
            {
                InstaladorServidor.PararServico(null, E);
                InstaladorServidor.IniciarServico(E);
            }
            // Libera de novo no firewall a porta do celular.
            var (_, mobile) = instalador.LiberarFirewall(
                OpcoesInstalacao.Para(E) with { Porta = estado.Porta, LiberarFirewall = false });
            // This changes the same object _estado points to, so the AtualizarStatus run by Operar
            // already sees the new port.
            estado.PortaFirewallMobile = mobile;
            estado.Salvar(E);
        }))
            MessageBox.Show(this, "Pronto. O banco de dados foi reiniciado e o acesso pelo celular foi liberado de novo.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Extrai e abre o instalador do caixa.</summary>
    /// <remarks>Abre pelo <c>explorer.exe</c> da pasta do Windows, sem depender do PATH.</remarks>
    private void AbrirInstaladorPrograma()
    {
        // Errors from extraction or launch are shown here and not rethrown, so Principal_Click
        // goes on after a failed launch.
        try
        {
            var caminho = ExtrairInstaladorPrograma();
            var exploradorArquivos = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "explorer.exe");
            // ArgumentList quotes the path when needed; Process.Start returns without waiting for
            // the setup.
            Process.Start(new ProcessStartInfo(exploradorArquivos) { ArgumentList = { caminho }, UseShellExecute = false });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Não foi possível abrir o instalador do programa:\n\n{ex.Message}", Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void InstalarCliente_Click(object sender, RoutedEventArgs e) => AbrirInstaladorPrograma();

    /// <summary>Executa uma ação pesada em segundo plano; mostra o erro se falhar.</summary>
    private async Task<bool> Operar(string titulo, Action acao)
    {
        _ocupado = true;
        IsEnabled = false;
        try
        {
            await Task.Run(acao);
            return true;
        }
        catch (Exception ex)
        {
            // FalhaInstalacao and AtualizacaoBancoException carry messages meant for the user and
            // are shown as they are; other exceptions show their innermost message.
            var msg = ex is FalhaInstalacao or AtualizacaoBancoException
                      ? ex.Message : ex.GetBaseException().Message;
            MessageBox.Show(this, $"{titulo}:\n\n{msg}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            _ocupado = false;
            IsEnabled = true;
            // In Concluido the management panel is hidden, so the status is not refreshed.
            if (_modo == Modo.Gerenciar && _estado != null) AtualizarStatus();
        }
    }

    private async void Iniciar_Click(object sender, RoutedEventArgs e) =>
        await Operar("Não foi possível iniciar", () => InstaladorServidor.IniciarServico(E));

    private async void Parar_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Parar o servidor? Os caixas e o celular ficarão sem acesso até ele ser iniciado de novo.",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // The confirmation warns that registers and phones lose access; its default is No.
        await Operar("Não foi possível parar", () => InstaladorServidor.PararServico(null, E));
    }

    private async void Reiniciar_Click(object sender, RoutedEventArgs e) =>
        await Operar("Não foi possível reiniciar", () =>
        {
            // Stop and start run one after the other inside the same background task.
            InstaladorServidor.PararServico(null, E);
            InstaladorServidor.IniciarServico(E);
        });

    private async void Reparar_Click(object sender, RoutedEventArgs e)
    {
        if (_estado == null) return;
        var estado = _estado;
        // Uses the captured state, as Consertar_Click does.
        await Operar("Não foi possível reparar o serviço",
            () => new InstaladorServidor(E).RepararServico(estado));
    }

    private async void Atualizar_Click(object sender, RoutedEventArgs e)
    {
        if (_estado == null) return;
        // The confirmation shows the installed and embedded versions; its default is No.
        if (MessageBox.Show(this,
                $"Atualizar o PostgreSQL de {_estado.VersaoPostgres} para {InstaladorServidor.VersaoEmbutida()}?\n\n" +
                "O servidor fica parado por alguns segundos. Os dados são mantidos (e é feito um backup antes).",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var estado = _estado;
        await Operar("Não foi possível atualizar", () =>
        {
            // The backup is mandatory: if it fails, FazerBackup throws FalhaInstalacao and
            // Atualizar never runs.
            FazerBackup(estado, obrigatorio: true);
            new InstaladorServidor(E).Atualizar(estado);
        });
    }

    private async void TrocarSenha_Click(object sender, RoutedEventArgs e)
    {
        if (_estado == null) return;
        if (MessageBox.Show(this,
                $"Gerar uma nova senha para o banco do {E.Nome}?\n\n" +
                $"Use isto se o arquivo de conexão foi perdido. Depois, TODOS os caixas precisarão importar o novo " +
                $"arquivo de conexão (este computador é atualizado automaticamente).",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // TrocarSenhaApp works on this fixed object.
        var estado = _estado;
        var ok = await Operar("Não foi possível trocar a senha",
            () => new InstaladorServidor(E).TrocarSenhaApp(estado, null, true));
        // Re-read from disk because the new password is saved by the installer. If nothing can be
        // read, the old object is kept so the window still has a state.
        _estado = EstadoServidor.Ler(E) ?? estado;
        // The view is rebuilt even after a failure, so the password shown matches what is on disk.
        if (_modo == Modo.Gerenciar) MostrarGerenciar();
        if (ok)
            MessageBox.Show(this, "Nova senha gerada. Clique em \"Salvar arquivo de conexão…\" e importe o arquivo novo em cada caixa.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Recupera o acesso quando ninguém lembra a senha do administrador do sistema.
    /// Não pergunta a senha antiga.
    /// </summary>
    private async void RedefinirAdmin_Click(object sender, RoutedEventArgs e)
    {
        // Without the app password there is no way to connect, so the action quietly does nothing.
        var senhaApp = _estado?.SenhaApp;
        if (senhaApp == null) return;

        var l = new TextBox { Text = "admin", Margin = new Thickness(0, 0, 0, 10) };
        var s1 = new PasswordBox { Style = (Style)FindResource("CampoSenha"), Margin = new Thickness(0, 0, 0, 10) };
        var s2 = new PasswordBox { Style = (Style)FindResource("CampoSenha"), Margin = new Thickness(0, 0, 0, 14) };
        TextBlock Rotulo(string t) => new() { Text = t, Style = (Style)FindResource("Rotulo") };
        var ok = new Button
        {
            Content = "Redefinir",
            Style = (Style)FindResource("BotaoPrimario"),
            IsDefault = true,
        };
        // The Confirmar handler below refers to dlg. It only runs after the assignment further
        // down, so the null! placeholder is never read.
        Window dlg = null!;
        void Confirmar(object? a, RoutedEventArgs b)
        {
            // A mismatch or a short password keeps the dialog open; only setting DialogResult to
            // true closes it.
            if (s1.Password != s2.Password)
            {
                MessageBox.Show(dlg, "As senhas não conferem.", Title);
                return;
            }
            if (s1.Password.Length < Senha.TamanhoMinimo)
            {
                MessageBox.Show(dlg, "A senha deve ter pelo menos 6 caracteres.", Title);
                return;
            }
            dlg.DialogResult = true;
        }

        dlg = new Window
        {
            Title = "Redefinir senha do administrador",
            Owner = this, Width = 400, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Style = (Style)FindResource("JanelaServidor"),
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Children =
                {
                    new TextBlock
                    {
                        Text = "O login informado passa a ser administrador ativo com a nova senha (se não existir, é criado).",
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14),
                        Foreground = (Brush)FindResource("TextoSuave")
                    },
                    Rotulo("LOGIN"), l, Rotulo("NOVA SENHA (MÍN. 6)"), s1, Rotulo("CONFIRME A SENHA"), s2,
                    ok,
                }
            }
        };
        // The handler is attached after dlg is assigned, matching the order Confirmar needs.
        ok.Click += Confirmar;

        if (dlg.ShowDialog() != true) return;
        // Values are read on the UI thread, because the controls can't be read from the worker
        // thread inside Operar.
        var login = l.Text;
        var senha = s1.Password;
        var estado = _estado;
        if (await Operar("Não foi possível redefinir", () =>
        {
            var ss = InstaladorServidor.StatusServico(E);
            // The service is started first if it is stopped, so the local connection below can
            // succeed.
            if (ss == System.ServiceProcess.ServiceControllerStatus.Stopped)
                InstaladorServidor.IniciarServico(E);
            // Points the data layer at localhost with the app credentials from the saved state.
            Banco.Usar(new ConfigLocal
            {
                Host = "localhost", Porta = estado.Porta, Banco = estado.Banco,
                Usuario = estado.Usuario, Senha = senhaApp
            }.MontarConnectionString());
            // Inicializar may ask to migrate through ConfirmarAtualizacao on the UI thread;
            // VigiaBanco.SoltarUso runs whether it succeeds or throws.
            try { Banco.Inicializar(null, s => Dispatcher.Invoke(() => ConfirmarAtualizacao(s))); }
            finally { VigiaBanco.SoltarUso(); }
            // Runs only after Inicializar returned without throwing.
            new UsuarioServico().RedefinirAdministrador(login, senha);
        }))
            MessageBox.Show(this, $"Pronto! Entre no {E.Nome} com o login \"{login.Trim().ToLowerInvariant()}\" e a nova senha.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Exporta um backup para a pasta de backups nos Documentos públicos. Retorna a mensagem de resultado.</summary>
    private static string FazerBackup(EstadoServidor estado, bool obrigatorio)
    {
        // Static and called from worker threads; it only touches the saved state and services,
        // never controls.
        try
        {
            var ss = InstaladorServidor.StatusServico(E);
            if (ss == System.ServiceProcess.ServiceControllerStatus.Stopped)
                InstaladorServidor.IniciarServico(E);

            // A missing password throws here, so with obrigatorio false it becomes a returned
            // message rather than an error.
            var senha = estado.SenhaApp
                        ?? throw new FalhaInstalacao("A senha do banco não pôde ser lida para fazer o backup.");
            // Same localhost connection setup as in RedefinirAdmin_Click, with the password
            // checked above.
            Banco.Usar(new ConfigLocal
            {
                Host = "localhost", Porta = estado.Porta, Banco = estado.Banco,
                Usuario = estado.Usuario, Senha = senha
            }.MontarConnectionString());

            // Exportar returns the path of the file it wrote, which goes into the result message.
            var arquivo = new BackupServico().Exportar(PastaBackups, null,
                $"Backup feito pelo instalador do {E.Nome}");
            return $"Backup salvo: {arquivo}";
        }
        catch (Exception ex) when (!obrigatorio)
        {
            return $"Backup não realizado ({ex.GetBaseException().Message}). " +
                   "Os dados continuam na pasta do banco.";
        }
        catch (Exception ex)
        {
            // When the backup is required, the error is wrapped in FalhaInstalacao with the
            // original as inner exception, so Operar shows this message as it is.
            throw new FalhaInstalacao("Não foi possível fazer o backup, por isso nada foi alterado.\n\n" +
                                      ex.GetBaseException().Message, ex);
        }
    }

    private async void Remover_Click(object sender, RoutedEventArgs e)
    {
        // Removal needs a saved state.
        if (_estado == null) return;

        var r = MessageBox.Show(this,
            $"{(E.BancoNaRede ? $"Remover o servidor do {E.Nome}" : $"Remover o {E.Nome}")} deste computador?\n\n" +
            "• O serviço do banco será parado e removido;\n" +
            "• as regras do firewall serão apagadas;\n" +
            $"• antes, é feito um backup em {PastaBackups}.\n\n" +
            $"Os DADOS serão mantidos na pasta {_estado.PastaDados} (podem ser reaproveitados numa nova instalação).",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (r != MessageBoxResult.Yes) return;

        // The second answer, r2, controls deleting the data and also makes the backup mandatory.
        // When data is to be deleted, a failed backup throws before Remover runs; when data is
        // kept, a failed backup is only reported.
        var r2 = MessageBox.Show(this,
            $"Deseja também APAGAR DEFINITIVAMENTE os dados do banco (produtos, vendas, caixa, usuários)?\n\n" +
            $"Escolha \"Não\" para manter os dados (recomendado). Se escolher \"Sim\", os dados só serão " +
            $"apagados se o backup der certo.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

        // Same progress pattern as the install: panel first, then _ocupado, then a Progress bound
        // to the UI thread.
        MostrarProgresso("Removendo o servidor…");
        _ocupado = true;
        // The lambda works on this fixed object, not on the _estado field.
        var estado = _estado;
        var progresso = new Progress<string>(m =>
        {
            Log.AppendText(m + Environment.NewLine);
            Log.ScrollToEnd();
        });

        try
        {
            await Task.Run(() =>
            {
                ((IProgress<string>)progresso).Report("Fazendo backup antes de remover...");
                // With r2 false this returns a success or failure text; with r2 true a failure
                // throws and stops the removal.
                var resultado = FazerBackup(estado, r2);
                ((IProgress<string>)progresso).Report("  " + resultado);
                // Runs only after the backup step returned; r2 is passed on to control deleting
                // the data.
                new InstaladorServidor(E, progresso).Remover(estado, r2);
            });
            Barra.Visibility = Visibility.Collapsed;
            TituloProgresso.Text = E.BancoNaRede ? "Servidor removido" : $"{E.Nome} removido";
            // The local edition also loses its maintenance shortcut, and the log points to where
            // the backups are and how to remove the program.
            if (!E.BancoNaRede)
            {
                RemoverManutencao();
                Log.AppendText(Environment.NewLine +
                               $"Cópias de segurança: {PastaBackups}{Environment.NewLine}" +
                               $"Para tirar também o programa, desinstale \"{E.Nome}\" em Configurações > Aplicativos do Windows." +
                               $"{Environment.NewLine}");
            }
            // With the state cleared and no Voltar button, the window only offers Fechar.
            _estado = null;
        }
        catch (Exception ex)
        {
            // On failure the note about data not being deleted is added only when deletion was
            // requested.
            Barra.Visibility = Visibility.Collapsed;
            TituloProgresso.Text = "A remoção não foi concluída";
            Log.AppendText(Environment.NewLine +
                           $"ERRO: {ex.GetBaseException().Message}{Environment.NewLine}" +
                           (r2 ? "Os dados NÃO foram apagados." : "") + Environment.NewLine);
            // _estado is still set, so Voltar goes back to the management view.
            BotaoSecundario.Content = "Voltar";
            BotaoSecundario.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on both outcomes, enabling the Fechar button that MostrarProgresso disabled.
            _ocupado = false;
            BotaoFechar.IsEnabled = true;
            BotaoFechar.Content = "Fechar";
            Log.ScrollToEnd();
        }
    }
}
