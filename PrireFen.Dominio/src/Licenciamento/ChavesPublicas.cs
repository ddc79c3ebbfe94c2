using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PrireFen.Dominio.Licenciamento;

/// <summary>
/// O arquivo <c>chaves-licenca.pub</c>: chaves P-256 SubjectPublicKeyInfo em base64, uma por linha.
/// Várias, para o programa aceitar as licenças antigas enquanto a nova chave circula. A privada
/// nunca entra neste arquivo, logo ninguém consegue <i>emitir</i> licença copiando o programa.
/// </summary>
public static class ChavesPublicas
{
    public const string MarcaSemChave = "SEM-CHAVE-DE-PRODUCAO";
    public const string MarcaTeste = "CHAVE-DE-TESTE";

    // SubjectPublicKeyInfo de uma chave P-256 sempre abre com este cabeçalho fixo de 26 bytes.
    public const string PrefixoP256Hex = "3059301306072A8648CE3D020106082A8648CE3D030107034200";
    /// <summary>
    /// Importar checks both this length and the prefix, so a compressed point or another curve is
    /// rejected before import.
    /// </summary>
    public const int TamanhoSpki = 91; // 26 de cabeçalho + o ponto não comprimido (65)

    /// <summary>
    /// Null reads as empty. Trim drops the \r of CRLF files. The BOM is trimmed separately because
    /// Trim does not treat U+FEFF as white space. Blank lines are dropped.
    /// </summary>
    private static IEnumerable<string> Linhas(string conteudo) =>
        (conteudo ?? "").Split('\n').Select(l => l.Trim().Trim('\uFEFF')).Where(l => l.Length > 0);

    /// <summary>
    /// O arquivo do marcador (SEM-CHAVE-DE-PRODUCAO, CHAVE-DE-TESTE) ou qualquer arquivo só de
    /// comentários. Fica claro: não é um erro de leitura, é o estado normal de uma instalação
    /// que ainda não foi ligada a licenciamento por chave.
    /// </summary>
    public static bool EhMarcador(string conteudo)
    {
        var linhas = Linhas(conteudo).ToList();
        // A marker on any line wins even when keys are also present. Null, empty or all-comment
        // content also counts as a marker.
        return linhas.Any(l => l.Contains(MarcaSemChave, StringComparison.Ordinal) ||
                               l.Contains(MarcaTeste, StringComparison.Ordinal)) ||
               !linhas.Any(l => !l.StartsWith('#'));
    }

    /// <summary>As chaves do arquivo. <paramref name="conteudo"/> nulo/vazio/marcador devolve lista vazia (§C.2).</summary>
    public static IReadOnlyList<ECDsa> Ler(string? conteudo)
    {
        if (EhMarcador(conteudo)) return [];
        var lista = new List<ECDsa>();
        // Every non-comment line must be a key. One bad line throws FormatException and no list is
        // returned.
        foreach (var linha in Linhas(conteudo!).Where(l => !l.StartsWith('#')))
            lista.Add(Importar(linha));
        return lista;
    }

    /// <summary>Converte uma linha base64 (SPKI P-256) em chave pública. Lança <see cref="FormatException"/> se não for uma.</summary>
    public static ECDsa Importar(string base64)
    {
        byte[] spki;
        try { spki = Convert.FromBase64String(base64.Trim()); }
        catch (FormatException) { throw new FormatException("A linha não é uma chave pública em base64."); }

        if (spki.Length != TamanhoSpki ||
            !Convert.ToHexString(spki).StartsWith(PrefixoP256Hex, StringComparison.Ordinal))
            throw new FormatException("A linha não é uma chave pública P-256.");

        var chave = ECDsa.Create();
        try
        {
            chave.ImportSubjectPublicKeyInfo(spki, out _);
            return chave;
        }
        catch (CryptographicException)
        {
            // The created object is disposed when import fails, so a rejected line leaves nothing
            // to release.
            chave.Dispose();
            throw new FormatException("A linha não é uma chave pública P-256.");
        }
    }

    public static string EmBase64(ECDsa chave) => Convert.ToBase64String(chave.ExportSubjectPublicKeyInfo());

    /// <summary>O arquivo que o <b>cliente</b> coloca em <c>Suporte/PrireFen/chaves-licenca.pub</c>.</summary>
    public static string Exportar(ECDsa chave, DateTime criadaEm) =>
        new StringBuilder()
            .Append("# Obveria Commerce - chave pública das licenças\n")
            .Append(CultureInfo.InvariantCulture, $"# Identificação: {Id(chave)} · criada em {criadaEm:dd/MM/yyyy}\n")
            .Append("# Gerada pelo programa Obveria Licenças. A chave privada nunca sai do computador da Obveria.\n")
            .Append(EmBase64(chave)).Append('\n')
            .ToString();

    /// <summary>Quatro bytes em hexadecimal: bastam para o cliente conferir ao telefone que é o mesmo arquivo.</summary>
    public static string Id(ECDsa chave) =>
        Convert.ToHexString(SHA256.HashData(chave.ExportSubjectPublicKeyInfo()))[..8];
}
