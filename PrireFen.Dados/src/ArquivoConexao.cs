using System.Text.Json;

namespace PrireFen.Dados;

/// <summary>
/// Arquivo .sccon — conexão pronta para a pessoa que recebe (o programa abre pra ela
/// sozinho). Só disponível na edição Administrador. Formato aberto e versionado: o
/// cliente também lê, mas não emite nem aceita este arquivo. A senha do banco vai junto
/// de propósito — este arquivo circula entre o administrador e o cliente.
/// </summary>
public static class ArquivoConexao
{
    public const string Extensao = ".sccon";

    private static readonly JsonSerializerOptions Json = new()
    { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public record Dados(int Formato, string Host, int Porta, string Banco, string Usuario, string Senha, string? Empresa);

    public static void Salvar(string arquivo, string host, int porta, string banco,
        string usuario, string senha)
    {
        // Format 1 is the only value Ler accepts; Empresa always goes out as null.
        var dados = new Dados(1, host, porta, banco, usuario, senha, null);
        File.WriteAllText(arquivo, JsonSerializer.Serialize(dados, Json));
    }

    /// <summary>Lê e valida; devolve a config no formato normal (config.json).</summary>
    public static ConfigLocal Ler(string arquivo)
    {
        var info = new FileInfo(arquivo);
        // A missing file and one over 64 KiB get the same error before any reading, so a wrong
        // file picked by mistake is never loaded into memory whole.
        if (!info.Exists || info.Length > 65_536)
        {
            throw new InvalidDataException("Arquivo de conexão inválido.");
        }
        var d = JsonSerializer.Deserialize<Dados>(File.ReadAllText(arquivo), Json)
            ?? throw new InvalidDataException("Arquivo de conexão inválido.");
        // Only format 1 passes. The password is not checked, so it can arrive empty; host,
        // database and user must be non-blank, and the port must be 1 to 65535.
        if (d.Formato != 1 || string.IsNullOrWhiteSpace(d.Host) || d.Porta is < 1 or > 65535
            || string.IsNullOrWhiteSpace(d.Banco) || string.IsNullOrWhiteSpace(d.Usuario))
        {
            throw new InvalidDataException("Arquivo de conexão incompleto ou de outra versão.");
        }
        // Host, database and user are trimmed; the password is kept exactly as stored.
        return new ConfigLocal
        {
            Host = d.Host.Trim(), Porta = d.Porta, Banco = d.Banco.Trim(),
            Usuario = d.Usuario.Trim(), Senha = d.Senha,
        };
    }
}
