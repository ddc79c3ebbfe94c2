using System.Security.Cryptography;
using System.Text;

namespace PrireFen.Dados.Servicos;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Guarda a senha do dispositivo sem texto claro no banco: DPAPI do Windows,
/// com entropia fixa, amarrada à máquina — a senha só pode ser lida no
/// computador que a gravou.
/// </summary>
public static class SegredoLocal
{
    /// <summary>
    /// These bytes are part of the protection, so changing them makes every stored password
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("ObveriaCommerce.dispositivos.v1");

    public static string Proteger(string texto)
    {
        var bytes = Encoding.UTF8.GetBytes(texto);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Criptografia local disponível apenas no Windows.");
        var protegido = ProtectedData.Protect(bytes, Entropia, DataProtectionScope.LocalMachine);
        // The format is "v1|machine|base64". The machine name lets Revelar report a wrong computer
        // before calling DPAPI.
        return "v1|" + Environment.MachineName + "|" + Convert.ToBase64String(protegido);
    }

    public static string? Revelar(string? protegido, out string? erro)
    {
        erro = null;
        // No stored password returns null with erro left null. Every failure path sets erro.
        if (string.IsNullOrEmpty(protegido)) return null;
        var m = protegido.Split('|');
        if (m.Length != 3 || m[0] != "v1")
        {
            erro = "Senha do dispositivo em formato inválido. Digite-a novamente no cadastro.";
            return null;
        }
        // Checked before decrypting, so the message can name the computer that holds the password.
        if (!string.Equals(m[1], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            erro = "A senha deste dispositivo foi gravada no computador " + m[1]
                 + " e só pode ser lida lá (proteção do Windows). Defina o computador do dispositivo ou digite a senha novamente neste computador.";
            return null;
        }
        try
        {
            if (!OperatingSystem.IsWindows()) { erro = "Criptografia local disponível apenas no Windows."; return null; }
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(m[2]), Entropia, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception)
        {
            // Covers both invalid base64 and a failed DPAPI unprotect.
            erro = "Não foi possível ler a senha do dispositivo neste computador. Digite-a novamente no cadastro.";
            return null;
        }
    }

    public static string? MaquinaDe(string? protegido)
    {
        // a senha protegida é "v1|maquina|dados": só a máquina que protegeu
        // pode desproteger (DPAPI amarrado ao computador)
        var partes = (protegido ?? "").Split('|');
        // Does not check the "v1" prefix, so any three-part value gives its middle part.
        return partes.Length == 3 ? partes[1] : null;
    }
}
