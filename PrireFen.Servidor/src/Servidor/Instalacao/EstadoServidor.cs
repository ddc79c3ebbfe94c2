using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using PrireFen.Dominio;

namespace PrireFen.Servidor.Instalacao;

/// <summary>
/// O que o instalador deixou neste computador: onde ficam os programas e os dados, a porta, o
/// serviço, o firewall e a senha do usuário da aplicação. Fica no registro do Windows, na chave da
/// edição (HKLM), ou num arquivo quando um é indicado (testes e o <c>ArquivoEstado</c> das opções).
/// </summary>
public class EstadoServidor
{
    /// <summary>Saída de <c>postgres --version</c>, ex.: "postgres (PostgreSQL) 18.5".</summary>
    public string VersaoPostgres { get; set; } = "";
    public string PastaProgramas { get; init; } = "";
    public string PastaDados { get; init; } = "";
    public int Porta { get; init; }
    public bool ComoServico { get; init; }
    /// <summary>Se a regra do firewall do banco foi criada.</summary>
    public bool FirewallBanco { get; init; }
    /// <summary>Primeira porta do celular liberada no firewall; null se nenhuma.</summary>
    public int? PortaFirewallMobile { get; set; }
    public string Banco { get; init; } = "prirefen";
    public string Usuario { get; init; } = "prirefen";
    public DateTime InstaladoEm { get; init; } = DateTime.Now;

    /// <summary>A senha do usuário da aplicação, cifrada para este computador (DPAPI da máquina).</summary>
    public string? SenhaProtegida { get; set; }

    /// <summary>Senha em claro do usuário da aplicação; null quando não pode ser lida neste computador.</summary>
    [JsonIgnore]
    public string? SenhaApp
    {
        get
        {
            if (string.IsNullOrEmpty(SenhaProtegida)) return null;
            try
            {
                var cifrado = Convert.FromBase64String(SenhaProtegida);
                return Encoding.UTF8.GetString(OperatingSystem.IsWindows()
                    ? ProtectedData.Unprotect(cifrado, Entropia, DataProtectionScope.LocalMachine)
                    : cifrado);
            }
            catch
            {
                // Estado copiado de outro computador não decifra.
                return null;
            }
        }
        set
        {
            if (string.IsNullOrEmpty(value)) { SenhaProtegida = null; return; }
            var bruto = Encoding.UTF8.GetBytes(value);
            // Fora do Windows só empacota (o servidor instalado é sempre do Windows).
            SenhaProtegida = Convert.ToBase64String(OperatingSystem.IsWindows()
                ? ProtectedData.Protect(bruto, Entropia, DataProtectionScope.LocalMachine)
                : bruto);
        }
    }

    private static readonly byte[] Entropia = "PrireFen.servidor.v1"u8.ToArray();

    /// <summary>Pasta dos programas do PostgreSQL.</summary>
    [JsonIgnore]
    public string PastaPgsql => Path.Combine(PastaProgramas, "pgsql");

    /// <summary>Pasta dos executáveis (postgres, pg_ctl, initdb).</summary>
    [JsonIgnore]
    public string BinPostgres => Path.Combine(PastaPgsql, "bin");

    /// <summary>O cluster do banco, dentro da pasta de dados.</summary>
    [JsonIgnore]
    public string PastaCluster => Path.Combine(PastaDados, "data");

    private const string Valor = "Estado";
    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    /// <summary>O estado salvo desta edição, ou null se não houver (ou não puder ser lido).</summary>
    public static EstadoServidor? Ler(Edicao edicao, string? arquivo = null)
    {
        try
        {
            string? json;
            if (arquivo != null) json = File.Exists(arquivo) ? File.ReadAllText(arquivo) : null;
            else if (!OperatingSystem.IsWindows()) return null; // sem registro fora do Windows
            else
            {
                using var chave = Registry.LocalMachine.OpenSubKey(edicao.ChaveRegistro);
                json = chave?.GetValue(Valor) as string;
            }
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<EstadoServidor>(json, Opcoes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Grava o estado desta edição (no registro, ou no arquivo indicado).</summary>
    public void Salvar(Edicao edicao, string? arquivo = null)
    {
        var json = JsonSerializer.Serialize(this, Opcoes);
        if (arquivo != null)
        {
            var pasta = Path.GetDirectoryName(Path.GetFullPath(arquivo));
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
            File.WriteAllText(arquivo, json);
            return;
        }
        if (!OperatingSystem.IsWindows())
            throw new FalhaInstalacao("O registro da instalação só existe no Windows.");
        using var chave = Registry.LocalMachine.CreateSubKey(edicao.ChaveRegistro, writable: true);
        chave.SetValue(Valor, json, RegistryValueKind.String);
    }

    /// <summary>Apaga o estado salvo desta edição (nada acontece se não houver).</summary>
    public static void Apagar(Edicao edicao, string? arquivo = null)
    {
        if (arquivo != null)
        {
            if (File.Exists(arquivo)) File.Delete(arquivo);
            return;
        }
        if (!OperatingSystem.IsWindows()) return;
        Registry.LocalMachine.DeleteSubKeyTree(edicao.ChaveRegistro, throwOnMissingSubKey: false);
    }
}
