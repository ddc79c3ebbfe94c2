/*
 * Lets the operator change the database server, open the computers window and change their own
 * password. A connection change is saved through ConexaoWindow and recorded in the audit log
 * before the program starts a new copy of itself and shuts down the current one, so the new server
 * is only used after the restart. The password change is handed to the ConfiguracoesViewModel in
 * the DataContext.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop.Views
{
    public partial class ConfiguracoesView : UserControl
    {
        public ConfiguracoesView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Altera o servidor ao qual o programa se conecta e reinicia o sistema.
        /// </summary>
        private void Conexao_Click(object sender, RoutedEventArgs e)
        {
            // A false result ends the handler here, so no audit entry is written and no restart
            // happens.
            if (!ConexaoWindow.Abrir(null, Window.GetWindow(this), true))
                return;

            Dados.Servicos.Auditoria.Registrar(
                Sessao.UsuarioId, "Conexão com o banco alterada", "Computador " + Sessao.Terminal,
                "Desktop");

            Dialogo.Info("Conexão salva. O sistema será reiniciado para usar o novo servidor.");
            // Starts a new instance from this process's own executable path before shutting down,
            // so the program comes back up on the new connection.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
            Application.Current.Shutdown();
        }

        private void Computadores_Click(object sender, RoutedEventArgs e)
        {
            TerminaisWindow.Abrir(Window.GetWindow(this));
        }

        private void AlterarSenha_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ConfiguracoesViewModel vm) return;

            // The three boxes are cleared only on success; after a rejected change the operator
            // can correct what they typed without retyping everything.
            if (vm.AlterarSenha(SenhaAtual.Password, SenhaNova.Password, SenhaNova2.Password))
            {
                SenhaAtual.Clear();
                SenhaNova.Clear();
                SenhaNova2.Clear();
            }
        }
    }
}
