using Velopack;
using Velopack.Sources;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Servidor;
using PrireFen.Dominio;

namespace PrireFen.Desktop
{
    /// <summary>
    /// Atualização automática pelo Velopack: procura e baixa em silêncio (de tempos em tempos, pelo
    /// Intervalo), e quem aplica é o usuário, depois de confirmar (ApplyUpdatesAndRestart).
    /// A origem é a config "atualizacao.origem" no banco (pasta ou URL); sem ela, a origem padrão da
    /// edição em uso. Só entra pacote com o id da edição.
    /// </summary>
    public static class Atualizador
    {
        public static readonly TimeSpan Intervalo = TimeSpan.FromHours(6);
        public const string MensagemCaixaAberto =
            "Feche o caixa deste computador antes de atualizar.";

        private static readonly object _trava = new();
        private static UpdateManager? _mgr;
        private static UpdateInfo? _info;
        private static bool _baixada;

        /// <summary>Versão já baixada e pronta para aplicar (nulo se ainda não há).</summary>
        public static string? VersaoPronta
        {
            // Gives a version only after its download finished. A version that was found but not
            // downloaded gives null.
            get { lock (_trava) return _baixada ? _info?.TargetFullRelease.Version.ToString() : null; }
        }

        /// <summary>Origem que vale: a configurada ganha; sem ela, a padrão da edição em uso.</summary>
        public static string Origem(string? configurada, Edicao? edicao = null)
            => string.IsNullOrWhiteSpace(configurada) ? (edicao ?? Edicao.Atual).UrlAtualizacoes : configurada.Trim();

        /// <summary>Consulta o manifesto da origem sem baixar nada. Nova versão do mesmo canal e edição
        /// devolve a versão encontrada; pacote de outro programa ou de outra edição devolve nulo.</summary>
        public static async Task<string?> ProcurarAsync()
        {
            try
            {
                // Built on the thread pool, so reading the configuration from the database does
                // not hold up the UI thread.
                var mgr = await Task.Run(() => new UpdateManager(Origem(new ConfiguracaoServico().Obter("atualizacao.origem"))));
                var nova = await ProcurarAsync(mgr);
                if (nova == null) return null;

                lock (_trava)
                {
                    // A different version clears the downloaded flag so its package gets fetched.
                    // The same version keeps the flag and is not downloaded twice.
                    if (_info?.TargetFullRelease.Version != nova.TargetFullRelease.Version) _baixada = false;
                    _mgr = mgr;
                    _info = nova;
                }
                return nova.TargetFullRelease.Version.ToString();
            }
            catch { return null; } // sem internet ou origem fora do ar: o app segue como está
        }

        /// <summary>Consulta a origem do gerenciador dado, sem baixar nada; devolve a atualização
        /// aceita para a edição, ou nulo.</summary>
        internal static async Task<UpdateInfo?> ProcurarAsync(UpdateManager mgr, Edicao? edicao = null)
        {
            try
            {
                // A run that is not installed, such as a development build, never looks for
                // updates.
                if (!mgr.IsInstalled) return null;
                var nova = await Task.Run(() => mgr.CheckForUpdatesAsync());
                if (nova == null) return null;
                // The package id is checked before the version, so a newer package from another
                // edition is still refused.
                if (!PacoteAceito(nova.TargetFullRelease.PackageId, edicao)) return null;
                // For example, with 1.4.0 installed, 1.4.0 and 1.3.9 are refused and 1.4.1 is
                // accepted. A null on either side refuses.
                return VersaoAceita(mgr.CurrentVersion, nova.TargetFullRelease.Version) ? nova : null;
            }
            catch { return null; }
        }

        /// <summary>Nova versão é exatamente maior que a atual. Igual ou mais antiga, não.</summary>
        internal static bool VersaoAceita(SemanticVersion? atual, SemanticVersion? nova)
            => atual != null && nova != null && nova > atual;

        /// <summary>Confere e baixa se houver versão nova. Nunca lança: sem internet, sem pacote,
        /// programa de desenvolvimento (não instalado) — o sistema segue como está.</summary>
        public static async Task<string?> VerificarAsync()
        {
            try
            {
                if (await ProcurarAsync() == null) return null;
                await BaixarAsync();
                return VersaoPronta;
            }
            catch { return null; }
        }

        private static async Task BaixarAsync()
        {
            UpdateManager? mgr;
            UpdateInfo? info;
            // The state is copied under the lock and downloaded outside it, because C# does not
            // allow await inside a lock.
            lock (_trava) { if (_baixada) return; mgr = _mgr; info = _info; }
            if (mgr == null || info == null) return;

            await mgr.DownloadUpdatesAsync(info);

            // Marked as downloaded only if no search replaced _info during the download. A
            // replaced version stays not downloaded.
            lock (_trava) { if (ReferenceEquals(_info, info)) _baixada = true; }
        }

        /// <summary>Baixa (se ainda não baixou) e aplica agora, reiniciando o programa.</summary>
        public static async Task BaixarAplicarEReiniciarAsync()
        {
            await BaixarAsync();
            // Does nothing when the download was not marked as complete.
            AplicarEReiniciar();
        }

        /// <summary>Essa versão serve para esta edição? O id do pacote precisa ser o da edição;
        /// em branco, a recusa é a escolha segura.</summary>
        internal static bool PacoteAceito(string? packageId, Edicao? edicao = null)
            => !string.IsNullOrWhiteSpace(packageId)
               && string.Equals(packageId.Trim(), (edicao ?? Edicao.Atual).PackId, StringComparison.OrdinalIgnoreCase);

        /// <summary>O aviso aparece quando há versão, não foi adiado e a edição é a gratuita ou o
        /// usuário é administrador.</summary>
        public static bool MostrarAviso(string? versao, Edicao edicao, bool administrador, bool adiado)
            => !string.IsNullOrWhiteSpace(versao) && !adiado && (edicao.Gratuita || administrador);

        /// <summary>Fora da edição gratuita, o caixa aberto neste computador impede a atualização.</summary>
        public static string? MotivoRecusa(Edicao edicao, bool caixaAbertoAqui)
            => !edicao.Gratuita & caixaAbertoAqui ? MensagemCaixaAberto : null;

        /// <summary>Aplica a versão já baixada e reinicia o programa.</summary>
        public static void AplicarEReiniciar()
        {
            UpdateManager? mgr; UpdateInfo? info;
            lock (_trava)
            {
                if (!_baixada) return;
                mgr = _mgr; info = _info;
            }
            // The package id is checked again when applying, against the edition running now.
            if (mgr == null || info == null || !PacoteAceito(info.TargetFullRelease.PackageId)) return;
            ServidorMobile.Parar(); // porta livre na volta
            // Replaces the installed files and starts the program again. This process ends here.
            mgr.ApplyUpdatesAndRestart(info);
        }
    }
}
