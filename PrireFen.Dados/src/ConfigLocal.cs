using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados;

/// <summary>
/// Configuração LOCAL da máquina: conexão com o banco, backup e impressão de cupom.
///
/// A senha é guardada CRIPTOGRAFADA (DPAPI, ligada ao usuário do Windows), nunca
/// como texto puro.
/// </summary>
public class ConfigLocal
{
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// The default port comes from the edition that is running, so it depends on the edition.
    /// </summary>
    public int Porta { get; set; } = Edicao.Atual.PortaBanco;
    public string Banco { get; set; } = "prirefen";
    public string Usuario { get; set; } = "prirefen";

    /// <summary>Senha protegida. Acesso SEMPRE por <see cref="Senha"/>, que decifra sob demanda; aqui fica o texto em Base64 persistido, nunca a senha em claro.</summary>
    public string? SenhaProtegida { get; set; }

    /// <summary>Connection string inteira.
    /// Quando preenchida, tem prioridade sobre Host/Porta/Banco/Usuario/Senha.</summary>
    public string? ConnectionString { get; set; }

    public string? BackupPasta { get; set; }

    public bool ImprimirCupom { get; set; }

    /// <summary>Nome da impressora de cupom desta máquina.</summary>
    public string? ImpressoraCupom { get; set; }

    /// <summary>Identificador desta máquina/terminal.</summary>
    public string? TerminalId { get; set; }

    /// <summary>Tempo limite, em segundos, de cada comando do programa.</summary>
    public int TimeoutSegundos { get; set; } = 60;

    public bool BackupAutomatico { get; set; } = true;
    public int BackupManter { get; set; } = 15;

    /// <summary>
    /// Chaves desconhecidas dentro do arquivo de configuração da máquina. Guardadas para
    /// não perder campos criados por versões novas.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Outros { get; set; }

    /// <summary>Senha em claro: decifra e cifra <see cref="SenhaProtegida"/>.</summary>
    [JsonIgnore]
    public string Senha
    {
        get
        {
            // A missing value comes back as null despite the non-nullable type, and
            // MontarConnectionString then passes no password.
            if (string.IsNullOrEmpty(SenhaProtegida)) return null!;
            try
            {
                var cifrado = Convert.FromBase64String(SenhaProtegida);
                return OperatingSystem.IsWindows()
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.CurrentUser))
                    : Encoding.UTF8.GetString(cifrado);
            }
            catch
            {
                // Arquivo copiado de outra máquina/usuário não decifra — vira null.
                return null!;
            }
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                SenhaProtegida = null;
                return;
            }

            var bruto = Encoding.UTF8.GetBytes(value);
            var cifrado = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(bruto, Entropia, DataProtectionScope.CurrentUser)
                : bruto; // só empacota.
            // Off Windows, "abc" is stored as "YWJj", its UTF-8 bytes in Base64.
            SenhaProtegida = Convert.ToBase64String(cifrado);
        }
    }

    /// <summary>
    /// These bytes must stay the same. Every saved SenhaProtegida was protected with them, and
    /// changing them makes all of those values fail to decipher, so Senha returns null.
    /// </summary>
    private static readonly byte[] Entropia = "PrireFen.config.v1"u8.ToArray();

    /// <summary>Pasta padrão para backups, usada quando o cliente não escolheu uma
    /// específica.</summary>
    public static string PastaPadraoBackups => PastaPadraoBackupsDe(Edicao.Atual);

    public static string PastaPadraoBackupsDe(Edicao edicao) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        edicao.PastaDocumentos,
        "Backups");

    /// <summary>Pasta efetiva usada pelo backup: a escolhida pelo cliente se houver,
    /// senão a padrão de Documentos.</summary>
    [JsonIgnore]
    public string PastaBackupsEfetiva =>
        !string.IsNullOrWhiteSpace(BackupPasta) ? BackupPasta : PastaPadraoBackups;

    public string MontarConnectionString()
    {
        // A full connection string is returned as it is, so none of the timeout, SSL or pool
        // settings below apply to it.
        if (!string.IsNullOrWhiteSpace(ConnectionString))
            return ConnectionString!;

        // Timeout is 8 seconds to connect and CommandTimeout is 60 seconds per command.
        // RequireAuth accepts only SCRAM-SHA-256 or MD5 from the server.
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = Host,
            Port = Porta,
            Database = Banco,
            Username = Usuario,
            Password = Senha,
            Timeout = 8,
            CommandTimeout = 60,
            SslMode = SslMode.Prefer,
            RequireAuth = "ScramSHA256,MD5",
            MaxPoolSize = 40,
        };
        return csb.ConnectionString;
    }

    public ConfigLocal Clonar()
    {
        // The copy goes through JSON. Senha is skipped but rebuilt from the copied SenhaProtegida,
        // and unknown keys held in Outros come along.
        return JsonSerializer.Deserialize<ConfigLocal>(JsonSerializer.Serialize(this))!;
    }
}
