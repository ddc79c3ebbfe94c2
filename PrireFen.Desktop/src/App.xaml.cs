using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Servidor;
using PrireFen.Desktop.ViewModels;
using PrireFen.Desktop.Views;
using PrireFen.Dominio;

namespace PrireFen.Desktop
{
    public partial class App : Application
    {
        /// <summary>Ligado pelos testes: o programa fica no ar com seus recursos, mas não passa pela
        /// inicialização (banco, login, serviços).</summary>
        internal static bool SomenteRecursos { get; set; }

        /// <summary>Cancela os serviços de fundo ao sair, para não levar o processo junto.</summary>
        private readonly CancellationTokenSource _fim = new();

        /// <summary>
        /// Runs once per process. The culture block below uses OverrideMetadata, which WPF allows
        /// only once per type, so this code must not be reached a second time.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (SomenteRecursos) return;

            // Tudo que a interface mostra (R$, data, número) segue esta cultura, qualquer que seja o
            // idioma do Windows do cliente.
            var cultura = new CultureInfo("pt-BR");
            // The defaults cover threads created later. The two lines after them cover the UI
            // thread, which already exists.
            CultureInfo.DefaultThreadCurrentCulture = cultura;
            CultureInfo.DefaultThreadCurrentUICulture = cultura;
            Thread.CurrentThread.CurrentCulture = cultura;
            Thread.CurrentThread.CurrentUICulture = cultura;
            // WPF bindings format with the element's Language, not with CurrentCulture. Without
            // this override, a StringFormat on money or a date would still come out in en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(cultura.IetfLanguageTag)));
            FrameworkContentElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.Documents.TextElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(cultura.IetfLanguageTag)));

            DispatcherUnhandledException += AoErroNaoTratado;
            Responsivo.Registrar();

            // Sem isso o WPF encerraria tudo na hora em que a janela de configuração fecha, antes de o
            // programa ter aberto de verdade. Aqui o ciclo de vida fica com a troca de janela de login.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            try
            {
                // A edição é conferida aqui no arranque, e não no meio do trabalho.
                Edicao.ConferirConjunto(new[] { typeof(Banco).Assembly, typeof(App).Assembly });
                // Reading Config loads the settings, so ExisteConfig and ErroConfig below reflect
                // the file.
                _ = Banco.Config; // lê a configuração do banco

                // Sem configuração do banco (ou com erro nela) ninguém chega no login. A janela explica onde o
                // administrador configura — e serve de escape quando apontaram para o banco errado.
                if (!Banco.ExisteConfig || Banco.ErroConfig != null)
                {
                    // If the user cancels here, the app exits with the normal code. Only a
                    // database that fails to prepare exits with 1.
                    if (!ConexaoWindow.Abrir(Banco.ErroConfig, permitirCancelar: false)) { Shutdown(); return; }
                }

                Banco.FixarTerminal(); // o aparelho, nas consultas de estado
                // Must run after FixarTerminal, because PrepararBanco may swap the connection and
                // fix the terminal again.
                if (!PrepararBanco()) { Shutdown(1); return; }

                // Runs only once the database is ready. The heartbeat needs the migrated schema.
                AvisarTerminalRepetido();
                AvisoBancoWindow.Acompanhar();
                VigiaBanco.Iniciar(_fim.Token);
                Agendador.Iniciar(_fim.Token);
                BackupInicial.Iniciar();

                // Goes last: background services are already running when the login appears.
                IniciarSessao();
            }
            catch (Exception ex)
            {
                // GetBaseException shows the innermost message instead of a wrapper's.
                MessageBox.Show("Não foi possível iniciar o Obveria Commerce.\n\n" + ex.GetBaseException().Message,
                    "Obveria Commerce", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>Prepara o banco (migrando, se preciso); sem conexão volta para a janela de conexão.
        /// Devolve false quando o programa não chega a abrir.</summary>
        private static bool PrepararBanco()
        {
            // Keeps looping while the user picks a new connection after each failure. Only a ready
            // database or a cancel leaves the loop.
            while (true)
            {
                var (saida, resultado, falha) = PreparandoBancoWindow.Executar();
                switch (saida)
                {
                    case PreparandoBancoWindow.Saida.Pronto:
                        if (resultado is { Migrou: true })
                            Dialogo.Info("O banco de dados foi atualizado.\n\nCópia de segurança feita antes:\n"
                                + resultado.Backup
                                + "\n\nAtualize também o programa dos outros computadores: até lá eles entram para consultar, mas não vendem nem lançam em estoque, clientes ou financeiro.");
                        return true;
                    case PreparandoBancoWindow.Saida.ErroDeConexao:
                        // O caminho antigo não serve hoje: oferece trocar, como no começo de novo.
                        if (!ConexaoWindow.Abrir(falha!.GetBaseException().Message)) return false;
                        Banco.FixarTerminal();
                        break;
                    default:
                        return false;
                }
            }
        }

        /// <summary>Avisa quando o batimento deste terminal devolve uma mensagem (terminal repetido).
        /// Falha aqui não impede a abertura.</summary>
        private static void AvisarTerminalRepetido()
        {
            try
            {
                // Runs off the UI thread and blocks until done. If the call resumes on the UI
                // context, blocking on it directly could deadlock.
                var aviso = Task.Run(() => TerminalServico.Batimento(null)).GetAwaiter().GetResult();
                if (aviso != null)
                    MessageBox.Show(aviso, "Obveria Commerce", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception) { }
        }

        /// <summary>Abre o login e, depois dele, cria a janela principal, que passa a definir o fim do programa.</summary>
        public void IniciarSessao()
        {
            // Set again because a later session can call this method. Until the new main window
            // exists, closing the login must not end the app.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Sessao.Usuario = null;
            Modulos.Recarregar();
            var login = new LoginWindow();
            if (login.ShowDialog() != true) { ServidorMobile.Parar(); Shutdown(); return; }

            // O servidor dos aparelhos móveis sobe junto com a sessão, se estiver configurado.
            ServidorMobile.IniciarSeConfigurado();

            var principal = new MainWindow();
            // MainWindow is assigned before switching to OnMainWindowClose, so the close that ends
            // the app is this window's.
            MainWindow = principal;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            principal.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cancels first so the background loops stop before the mobile server goes down.
            _fim.Cancel();
            ServidorMobile.Parar();
            base.OnExit(e);
        }

        private void AoErroNaoTratado(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Dialogo.Erro(e.Exception);
            e.Handled = true; // o programa continua; o erro do pedido atual não derruba a loja
        }
    }
}
