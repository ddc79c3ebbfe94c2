using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using PrireFen.Dados;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>
/// Impede que o executável abra duas vezes sobre o mesmo arquivo de configuração.
///
/// O mutex é nomeado pela edição e pelo arquivo de configuração, não único na máquina inteira:
/// duas instâncias apontadas para configurações diferentes podem rodar juntas. Quem não consegue
/// o mutex dentro do tempo de espera traz a janela da outra instância (na mesma sessão) para
/// frente e desiste.
/// </summary>
internal sealed class InstanciaUnica : IDisposable
{
    private readonly Mutex _mutex;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint janela);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint janela, int comando);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint janela);

    private InstanciaUnica(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// <summary>
    /// Total time spent waiting before giving up.
    /// </summary>
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Quanto da <see cref="Espera"/> é gasto insistindo no mutex antes de tentar trazer a outra
    /// instância para frente; se isso der certo, desiste na hora.
    /// </summary>
    private static readonly TimeSpan AntesDeDesistir = TimeSpan.FromSeconds(2);

    /// <summary>Nome do mutex: o da edição em uso mais um sufixo único para o arquivo de configuração.</summary>
    internal static string Nome(string arquivoConfig, Edicao? edicao = null)
    {
        var bruto = (edicao ?? Edicao.Atual).Mutex;
        // Upper-casing makes paths that differ only in case share one mutex, matching how Windows
        // treats paths.
        var chave = arquivoConfig.ToUpperInvariant();
        // Only the first 16 hex digits (64 bits of the hash) are kept. The edition prefix keeps
        // editions apart.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(chave))).AsSpan(0, 16);
        return bruto + hash.ToString();
    }

    public static InstanciaUnica? Pegar() => Pegar(Nome(Banco.ArquivoConfig), Espera, TrazerParaFrente);

    internal static InstanciaUnica? Pegar(string nome, TimeSpan espera, Func<bool> trazerParaFrente)
    {
        var mutex = new Mutex(initiallyOwned: false, nome);
        var sw = Stopwatch.StartNew();

        do
        {
            try
            {
                // Waits in slices of at most 250 ms so the raise attempt can run between them. A
                // total wait shorter than that becomes a single slice.
                if (mutex.WaitOne(TimeSpan.FromMilliseconds(Math.Min(250, espera.TotalMilliseconds))))
                {
                    return new InstanciaUnica(mutex);
                }
            }
            catch (AbandonedMutexException)
            {
                // O processo anterior encerrou sem soltar o mutex; pode assumir mesmo assim.
                return new InstanciaUnica(mutex);
            }

            if (sw.Elapsed >= espera)
            {
                break;
            }

            // After two seconds, each slice also tries to raise the other window. Success ends the
            // wait early.
            if (sw.Elapsed >= AntesDeDesistir && trazerParaFrente())
            {
                break;
            }
        }
        while (sw.Elapsed < espera);

        // This runs on every failure path, including right after a successful raise, so it must
        // tolerate being called twice.
        trazerParaFrente();
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        // Mutex ownership is per thread, so only a Dispose on the acquiring thread actually
        // releases it.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { /* esta thread não era a dona do mutex */ }
        _mutex.Dispose();
    }

    /// <summary>
    /// Traz para frente a janela principal de outra instância do mesmo executável, só na mesma
    /// sessão do Windows; restaura a janela se estiver minimizada.
    /// </summary>
    private static bool TrazerParaFrente()
    {
        using var atual = Process.GetCurrentProcess();
        foreach (var outro in Process.GetProcessesByName(atual.ProcessName))
        {
            using var process = outro;
            try
            {
                // Skips itself, other sessions, and processes with no main window yet, such as one
                // still starting.
                if (process.Id == atual.Id
                    || process.SessionId != atual.SessionId
                    || process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }

                // SetForegroundWindow does not restore a minimized window, so it is restored
                // first.
                if (IsIconic(process.MainWindowHandle))
                {
                    ShowWindow(process.MainWindowHandle, 9 /* SW_RESTORE */);
                }

                SetForegroundWindow(process.MainWindowHandle);
                // The first matching window counts as success. SetForegroundWindow's result is not
                // checked.
                return true;
            }
            catch (InvalidOperationException)
            {
                // O processo pode ter fechado entre a enumeração e o acesso.
                continue;
            }
        }

        return false;
    }
}
