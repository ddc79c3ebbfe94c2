using System.Security.Cryptography;
using System.Text;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// A chave da API do assistente, guardada NESTE computador (nunca no banco): um arquivo na pasta de dados
/// da máquina, protegido pelo DPAPI do Windows para a máquina. Fora do Windows o arquivo só é empacotado.
/// </summary>
public static class AssistenteSegredo
{
    /// <summary>
    /// These bytes are part of the protection, so changing them makes the stored key unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("PrireFen.assistente.v1");

    /// <summary>Onde a chave fica neste computador.</summary>
    public static string ArquivoMaquina => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Edicao.Atual.Pasta, "assistente.chave");

    /// <summary>A chave guardada, ou null sem chave (ou se o arquivo não decifra neste computador).</summary>
    public static string? ObterChave()
    {
        try
        {
            if (!File.Exists(ArquivoMaquina)) return null;
            var texto = File.ReadAllText(ArquivoMaquina).Trim();
            if (texto.Length == 0) return null;
            var cifrado = Convert.FromBase64String(texto);
            var bruto = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.LocalMachine)
                : cifrado;
            var chave = Encoding.UTF8.GetString(bruto);
            return chave.Length == 0 ? null : chave;
        }
        catch
        {
            // Arquivo copiado de outra máquina ou corrompido: fica como sem chave.
            return null;
        }
    }

    /// <summary>Grava a chave (já normalizada); null ou vazia apaga o arquivo.</summary>
    public static void Salvar(string? chave)
    {
        if (string.IsNullOrEmpty(chave))
        {
            if (File.Exists(ArquivoMaquina)) File.Delete(ArquivoMaquina);
            return;
        }
        var bruto = Encoding.UTF8.GetBytes(chave);
        var cifrado = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bruto, Entropia, DataProtectionScope.LocalMachine)
            : bruto; // só empacota.
        Directory.CreateDirectory(Path.GetDirectoryName(ArquivoMaquina)!);
        // Grava num .tmp e troca: uma falha no meio não deixa a chave pela metade.
        var tmp = ArquivoMaquina + ".tmp";
        File.WriteAllText(tmp, Convert.ToBase64String(cifrado));
        File.Move(tmp, ArquivoMaquina, overwrite: true);
    }

    /// <summary>
    /// A chave como foi colada, sem espaços nem quebras de linha (cópias de e-mail ou PDF trazem); recusa a
    /// vazia.
    /// </summary>
    public static string Normalizar(string? bruta)
    {
        var chave = new string((bruta ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (chave.Length == 0)
            throw new RegraNegocioException("Cole a chave da API da Anthropic.");
        if (chave.Length > 500)
            throw new RegraNegocioException("A chave colada é longa demais. Confira se copiou só a chave.");
        return chave;
    }

    /// <summary>A chave para exibir: o começo e os 4 últimos caracteres, ex.: "sk-ant-…a1b2". Vazio sem chave.</summary>
    public static string Mascarar(string? chave)
    {
        if (string.IsNullOrEmpty(chave)) return "";
        if (chave.Length <= 12) return new string('•', chave.Length);
        return chave[..7] + "…" + chave[^4..];
    }
}
