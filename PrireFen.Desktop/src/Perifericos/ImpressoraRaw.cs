using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PrireFen.Desktop.Perifericos;

/// <summary>
/// Envio cru para uma impressora instalada no Windows, pelo spooler: os bytes vão como estão
/// (tipo de dado RAW), sem o driver desenhar nada — é o caminho dos comandos ESC/POS.
/// </summary>
internal static class ImpressoraRaw
{
    /// <summary>
    /// Manda <paramref name="dados"/> para a impressora pelo nome do Windows (vazio: a impressora
    /// padrão). <paramref name="documento"/> é o nome que aparece na fila de impressão.
    /// </summary>
    public static async Task EnviarAsync(string impressora, byte[] dados, string documento, int timeoutMs)
    {
        if (!OperatingSystem.IsWindows())
            throw new FalhaDispositivoException(
                "A impressora do Windows só pode ser usada no Windows. Use a conexão TCP (rede) da impressora.");

        var nome = string.IsNullOrWhiteSpace(impressora) ? Padrao() : impressora.Trim();
        // As chamadas do spooler bloqueiam: rodam fora da tela, com prazo.
        var envio = Task.Run(() => Escrever(nome, dados, documento));
        try
        {
            await envio.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
        }
        catch (TimeoutException)
        {
            throw new FalhaDispositivoException(
                $"A impressora \"{nome}\" não aceitou o documento em {timeoutMs} ms (desligada, sem papel ou fila travada).");
        }
    }

    /// <summary>Impressora padrão do Windows; falha se não houver.</summary>
    private static string Padrao()
    {
        var tamanho = 0;
        GetDefaultPrinter(null, ref tamanho);
        if (tamanho <= 0)
            throw new FalhaDispositivoException("Nenhuma impressora informada e o Windows não tem impressora padrão.");
        var nome = new StringBuilder(tamanho);
        if (!GetDefaultPrinter(nome, ref tamanho))
            throw new FalhaDispositivoException("Não foi possível ler a impressora padrão do Windows: " + UltimoErro());
        return nome.ToString();
    }

    private static void Escrever(string nome, byte[] dados, string documento)
    {
        if (!OpenPrinter(nome, out var h, IntPtr.Zero))
            throw new FalhaDispositivoException($"Impressora \"{nome}\" não encontrada no Windows: {UltimoErro()}");
        try
        {
            var info = new DocInfo1 { NomeDocumento = documento, Saida = null, TipoDado = "RAW" };
            if (StartDocPrinter(h, 1, ref info) == 0)
                throw new FalhaDispositivoException($"A impressora \"{nome}\" recusou o documento: {UltimoErro()}");
            try
            {
                if (!StartPagePrinter(h))
                    throw new FalhaDispositivoException($"A impressora \"{nome}\" recusou a página: {UltimoErro()}");
                try
                {
                    // Um documento vazio não tem o que escrever, mas ainda passa pela fila.
                    if (dados.Length > 0 && (!WritePrinter(h, dados, dados.Length, out var escritos) || escritos != dados.Length))
                        throw new FalhaDispositivoException($"Falha ao enviar os dados à impressora \"{nome}\": {UltimoErro()}");
                }
                finally { EndPagePrinter(h); }
            }
            finally { EndDocPrinter(h); }
        }
        finally { ClosePrinter(h); }
    }

    private static string UltimoErro() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    // ------------------------------------------------------------------ winspool.drv

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string NomeDocumento;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Saida;
        [MarshalAs(UnmanagedType.LPWStr)] public string TipoDado;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string nome, out IntPtr h, IntPtr padrao);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr h);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr h, int nivel, ref DocInfo1 info);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr h, byte[] dados, int tamanho, out int escritos);

    [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinter(StringBuilder? nome, ref int tamanho);
}
