using System.Windows;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop
{
    /// <summary>Caixas de diálogo do programa, centralizadas.</summary>
    public static class Dialogo
    {
        /// <summary>
        /// Prefers the active window, so the box stays on top of it. Falls back to MainWindow, and
        /// when there is no Application the box has no owner.
        /// </summary>
        private static Window? Dono => Application.Current?.Windows.OfType<Window>()
                                              .FirstOrDefault(w => w.IsActive) ?? Application.Current?.MainWindow;

        /// <summary>Quem responde no lugar da caixa, para os testes automatizados — sem isso o
        /// MessageBox abriria travando a suíte. Nulo (o normal) mostra a caixa de verdade; nos testes,
        /// quem coloca algo aqui recebe a mensagem e devolve a resposta.</summary>
        internal static Func<string, MessageBoxResult>? EmTeste { get; set; }

        private static MessageBoxResult Mostrar(string msg, string titulo, MessageBoxButton botoes,
                                                MessageBoxImage icone, MessageBoxResult padrao = MessageBoxResult.None)
        {
            // Under test the box is never shown. The handler's reply stands in for the user's
            // click.
            if (EmTeste is { } quem) return quem(msg);
            var dono = Dono;
            return dono == null
                ? MessageBox.Show(msg, titulo, botoes, icone, padrao)
                : MessageBox.Show(dono, msg, titulo, botoes, icone, padrao);
        }

        public static void Info(string msg)
            => Mostrar(msg, "Obveria Commerce", MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// No is the default button, so pressing Enter does not confirm by accident.
        /// </summary>
        public static bool Confirmar(string msg)
            => Mostrar(msg, "Obveria Commerce", MessageBoxButton.YesNo, MessageBoxImage.Question,
                      MessageBoxResult.No) == MessageBoxResult.Yes;

        /// <summary>
        /// Pergunta com Sim, Não e Cancelar: true no Sim, false no Não e null no Cancelar (ou Esc).
        /// </summary>
        public static bool? Pergunta(string msg)
            => Mostrar(msg, "Obveria Commerce", MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                      MessageBoxResult.Cancel) switch
            {
                MessageBoxResult.Yes => true,
                MessageBoxResult.No => false,
                _ => null,
            };

        /// <summary>Regra de negócio violada volta como aviso; erro de verdade, como mensagem curta
        /// (stack trace não aparece a um cliente de bancada). Falha de gravação no banco sai em PT-BR.</summary>
        public static void Erro(Exception ex)
        {
            // An AggregateException shows only its first inner exception. One with no inner
            // exception is shown as it is.
            var e = ex is AggregateException ag ? ag.Flatten().InnerException ?? ex : ex;
            // The order matters. A business rule comes first, then the lock message, then lost
            // connection. Anything else is treated as unexpected.
            if (e is RegraNegocioException || e is AtualizacaoBancoException)
                Mostrar(e.Message, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (FalhaBanco.MensagemDaTrava(e) is { } trava)
                Mostrar(trava, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (FalhaBanco.SemConexao(e))
                Mostrar("Sem conexão com o servidor de banco de dados.\n\nConfira a rede deste computador e se o servidor está ligado, e tente de novo.",
                        "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                Mostrar("Ocorreu um erro inesperado:\n\n" + e.GetBaseException().Message,
                        "Obveria Commerce", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>Evento assíncrono do WPF não pode propagar exceção, senão derruba o app.</summary>
        public static bool Tentar(Action acao)
        {
            // Any exception becomes a dialog, and false tells the caller the action did not
            // finish.
            try { acao(); return true; }
            catch (Exception ex) { Erro(ex); return false; }
        }
    }
}
