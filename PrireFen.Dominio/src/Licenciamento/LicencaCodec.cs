using System.Buffers.Text;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrireFen.Dominio.Licenciamento;

/// <summary>
/// O formato fechado da licença: <c>WC1-</c> + base64url do JSON + <c>.</c> + base64url da
/// assinatura P-256. Tudo ASCII, sem quebra de linha, para colar e para ir no arquivo igual.
/// <para>
/// O programa do cliente só confere. A chave privada desta assinatura fica no computador da
/// Obveria e nunca entra neste repositório (EPIC-004 §0.1, §C.2).
/// </para>
/// </summary>
public static partial class LicencaCodec
{
    public const string Prefixo = "WC1-";
    public const string ExtensaoArquivo = ".wclic";
    /// <summary>
    /// MaxArquivo bounds the raw file and text. MaxTexto bounds the text once comment lines are
    /// gone. MaxPayload bounds the decoded JSON in bytes.
    /// </summary>
    public const int MaxTexto = 16_384;
    public const int MaxArquivo = 65_536;
    public const int MaxPayload = 4_096;

    private const int BytesAssinatura = 64;
    /// <summary>
    /// P-256 signatures are r||s, 32 bytes each. 64 bytes in unpadded base64url take 86 characters.
    /// </summary>
    private const int CaracteresAssinatura = 86;

    private const string FormatoEmissao = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    private const string FormatoData = "yyyy-MM-dd";

    /// <summary>De um a quatro dígitos depois do WC, um hífen: WC1-, WC01-, WC100-. Um formato novo chega trocando este número.</summary>
    [GeneratedRegex(@"WC(\d{1,4})-")]
    private static partial Regex Marca();

    private static bool EhBase64Url(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '_';

    // Zero largura e aspas de chat: uma chave colada de um aplicativo de mensagens pode vir assim,
    // e o programa não deve estranhar por causa disso.
    private static bool Ignoravel(char c) =>
        char.IsWhiteSpace(c) || char.IsControl(c) ||
        c is '"' or '\'' or '`' or '*' or '‘' or '’' or '“' or '”' or
             '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF';

    /// <summary>A chave encontrada no texto; sem chave, o texto sem o lixo (colado, prefixo de cópia manual) para guardar e exibir.</summary>
    public static string Normalizar(string? texto)
    {
        // A non-null reason means no key was found. The text then comes back without ignorable
        // characters, cut to MaxTexto characters.
        if (Extrair(texto, out var chave) is not null)
            return new string((texto ?? "").Where(c => !Ignoravel(c)).Take(MaxTexto).ToArray());
        return chave;
    }

    private static MotivoLicenca? Extrair(string? texto, out string chave)
    {
        chave = "";
        if (string.IsNullOrWhiteSpace(texto)) return MotivoLicenca.Vazia;
        // This check runs before comments are removed, so a huge text is not split line by line.
        // The tighter MaxTexto check comes after.
        if (texto.Length > MaxArquivo) return MotivoLicenca.FormatoDesconhecido;

        // Linhas de comentário (#) saem, também quando o arquivo abre com o marcador BOM
        // (U+FEFF) ou espaços antes delas.
        if (texto.Contains('#'))
            texto = string.Join('\n', texto.Split('\n').Where(l => !l.TrimStart(' ', '\t', '\uFEFF').StartsWith('#')));
        if (string.IsNullOrWhiteSpace(texto)) return MotivoLicenca.Vazia;
        if (texto.Length > MaxTexto) return MotivoLicenca.FormatoDesconhecido;

        MotivoLicenca? candidato = null;
        foreach (Match marca in Marca().Matches(texto))
        {
            int versao = int.Parse(marca.Groups[1].ValueSpan, CultureInfo.InvariantCulture);
            // Only version 1 is read. A newer version is kept as the reason and takes priority
            // over Incompleta, but a later valid v1 key still wins. Version 0 is skipped silently.
            if (versao != 1) { if (versao > 1) candidato = MotivoLicenca.VersaoMaisNova; continue; }

            int i = marca.Index + marca.Length;
            var corpo = new StringBuilder();
            bool viuPonto = false;
            // Ignorable characters such as line breaks, zero-width marks and quotes are skipped
            // inside the key. Any other character outside base64url ends it.
            for (; i < texto.Length && !viuPonto; i++)
            {
                char c = texto[i];
                if (c == '.') viuPonto = true;
                else if (EhBase64Url(c)) corpo.Append(c);
                else if (!Ignoravel(c)) break;
            }

            var assinatura = new StringBuilder(CaracteresAssinatura);
            // Reading stops at exactly 86 characters, so text stuck after the signature is
            // ignored.
            for (; viuPonto && i < texto.Length && assinatura.Length < CaracteresAssinatura; i++)
            {
                char c = texto[i];
                if (EhBase64Url(c)) assinatura.Append(c);
                else if (!Ignoravel(c)) break;
            }

            // The payload limit in characters: 4096 × 4 / 3 + 4 = 5465.
            if (!viuPonto || corpo.Length == 0 || corpo.Length > MaxPayload * 4 / 3 + 4 || assinatura.Length != CaracteresAssinatura)
            {
                candidato ??= MotivoLicenca.Incompleta;
                continue;
            }

            // The key is rebuilt with the canonical prefix, so WC01- becomes WC1-. The signed part
            // is this rebuilt text, so both spellings verify alike.
            chave = $"{Prefixo}{corpo}.{assinatura}";
            return null;
        }
        return candidato ?? MotivoLicenca.FormatoDesconhecido;
    }

    /// <summary>
    /// Lê o arquivo da chave. Recusa arquivo ausente ou grande demais antes de ler, com
    /// <see cref="LicencaInvalidaException"/> (EPIC-004 §C.5).
    /// </summary>
    public static string LerArquivo(string caminho)
    {
        var info = new FileInfo(caminho);
        if (!info.Exists) throw new LicencaInvalidaException(MotivoLicenca.Vazia, "O arquivo da chave não foi encontrado.");
        // The size comes from the file system before reading, so an oversized file is never
        // loaded.
        if (info.Length > MaxArquivo) throw LicencaInvalidaException.De(MotivoLicenca.FormatoDesconhecido);
        return File.ReadAllText(caminho, Encoding.UTF8);
    }

    /// <summary>
    /// Lê, confere a assinatura e o conteúdo. <b>Jamais</b> aceita um payload sem a assinatura
    /// conferida (§C.2) — a falha de payload fica adiada para depois da assinatura de propósito:
    /// o programa do cliente não pode funcionar como gerador.
    /// </summary>
    public static LicencaDados Ler(string texto, IReadOnlyList<ECDsa> chavesPublicas)
    {
        if (Extrair(texto, out var chave) is { } motivo) throw LicencaInvalidaException.De(motivo);
        int ponto = chave.IndexOf('.');
        string b64Payload = chave[(Prefixo.Length)..ponto];

        // Resto 1 na divisão por 4 nunca é base64 válido: falta um pedaço da chave.
        if (b64Payload.Length % 4 == 1) throw LicencaInvalidaException.De(MotivoLicenca.Incompleta);

        byte[]? payload = Decodificar(b64Payload);
        byte[]? assinatura = Decodificar(chave[(ponto + 1)..]);

        if (payload is not null && payload.Length > MaxPayload) throw LicencaInvalidaException.De(MotivoLicenca.Incompleta);

        // With no keys, any key that extracts and is not oversized reports SemChaveDeProducao
        // before its signature is looked at.
        if (chavesPublicas.Count == 0) throw LicencaInvalidaException.De(MotivoLicenca.SemChaveDeProducao);

        // Decodificar é tolerante (o .NET ignora bits de preenchimento), então conferir o decodificado
        // sozinho aceitaria duas escritas diferentes da mesma chave com o mesmo efeito. Só vale a forma
        // canônica: é o que o cliente recebe e o que entra na impressão do serial.
        if (payload is null || assinatura is null || assinatura.Length != BytesAssinatura ||
            Base64Url.EncodeToString(payload) != b64Payload ||
            Base64Url.EncodeToString(assinatura) != chave[(ponto + 1)..] ||
            !SBaixo(assinatura))
            throw LicencaInvalidaException.De(MotivoLicenca.Adulterada);

        var assinado = Encoding.ASCII.GetBytes(chave[..ponto]);
        // A license signed with any key in the list passes.
        bool valida = chavesPublicas.Any(k => Confere(k, assinado, assinatura));
        if (!valida) throw LicencaInvalidaException.De(MotivoLicenca.Adulterada);

        // The JSON is parsed only after the signature matches.
        return Interpretar(payload);
    }

    /// <summary>
    /// A impressão da chave: 16 hexadecimais do SHA-256 da parte assinada (§C.9).
    /// </summary>
    public static string Impressao(string chaveNormalizada)
    {
        int p = chaveNormalizada.IndexOf('.');
        // Only the part before the dot is hashed, so the print does not depend on the signature
        // bytes. Without a dot the whole text is hashed. 8 bytes give 16 hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(p < 0 ? chaveNormalizada : chaveNormalizada[..p]))[..8]);
    }

    /// <summary>base64url decodificado, ou nulo se não for base64url.</summary>
    private static byte[]? Decodificar(string texto)
    {
        try { return Base64Url.DecodeFromChars(texto); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Só vale o s até a meia-ordem do P-256: uma assinatura com s alto (s &gt; n/2) confere igual à
    /// de s baixo, e a mesma chave teria duas escritas. Chave assinada pelo programa passa: ele normaliza.
    /// </summary>
    private static bool SBaixo(ReadOnlySpan<byte> assinatura)
    {
        var s = new BigInteger(assinatura[32..], isUnsigned: true, isBigEndian: true);
        return !s.IsZero && s <= MeiaOrdem;
    }

    private static bool Confere(ECDsa chave, byte[] assinado, byte[] assinatura)
    {
        // A verification error counts as no match, so the remaining keys are still tried.
        try { return chave.VerifyData(assinado, assinatura, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>A ordem do P-256 (NIST) e a sua metade, inteiras: módulo de comparação com o s da assinatura.</summary>
    private static readonly BigInteger Ordem =
        BigInteger.Parse("0FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    /// <summary>
    /// The leading 0 in the hex above keeps BigInteger.Parse from reading the order as negative.
    /// MeiaOrdem is floor(n/2).
    /// </summary>
    private static readonly BigInteger MeiaOrdem = Ordem >> 1;

    // ---------- geração ----------

    /// <summary>Assina com a chave privada. O arquivo do <see cref="ChavesPublicas"/> nunca tem a privada.</summary>
    public static string Assinar(LicencaDados dados, ECDsa chavePrivada)
    {
        // Business rules are checked before serializing. The size limit applies to the UTF-8 JSON
        // bytes.
        var problemas = dados.Problemas();
        if (problemas is { Count: > 0 }) throw new RegraNegocioException(string.Join(" ", problemas));
        var payload = Serializar(dados);
        if (payload.Length > MaxPayload) throw new RegraNegocioException("A licença ficou grande demais. Reduza a lista de módulos.");
        return AssinarPayload(payload, chavePrivada);
    }

    /// <summary>
    /// Assina um payload já serializado no mesmo formato de <see cref="Assinar"/>, com o <c>s</c>
    /// normalizado para a meia-ordem, que é o único que <see cref="Ler"/> aceita.
    /// </summary>
    internal static string AssinarPayload(byte[] payload, ECDsa chavePrivada)
    {
        string assinado = Prefixo + Base64Url.EncodeToString(payload);
        byte[] assinatura = chavePrivada.SignData(Encoding.ASCII.GetBytes(assinado), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // Fixed-field format gives 64 bytes only for P-256.
        if (assinatura.Length != BytesAssinatura) throw new RegraNegocioException("A chave de assinatura não é P-256.");

        var s = new BigInteger(assinatura.AsSpan(32), isUnsigned: true, isBigEndian: true);
        if (s > MeiaOrdem)
        {
            // s alto: troca por n - s, alinhado à direita nos 32 bytes do s.
            var alto = (Ordem - s).ToByteArray(isUnsigned: true, isBigEndian: true);
            assinatura.AsSpan(32).Clear();
            // n − s may need fewer than 32 bytes. Clearing first and right-aligning keeps the
            // leading zeros: a 31-byte value leaves byte 32 at zero.
            alto.CopyTo(assinatura.AsSpan(BytesAssinatura - alto.Length));
        }
        return assinado + "." + Base64Url.EncodeToString(assinatura);
    }

    /// <summary>O arquivo da chave que a <b>Obveria</b> envia: cabeçalho de comentários e a chave.</summary>
    public static string ParaArquivo(string chave, LicencaDados dados)
    {
        var vigencia = dados.ValidaAte is { } ate
            ? "Válida até " + ate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : "Sem vencimento";
        // Line breaks in the client name are replaced so the name cannot spill onto a line that
        // does not start with #. Normalizar writes the key in its canonical form.
        return "# Obveria Commerce - chave de licença\n" +
               $"# Cliente: {dados.Cliente.Replace('\n', ' ').Replace('\r', ' ')} · Plano: {PlanosLicenca.Descrever(dados.Plano, dados.Modulos)} · {vigencia}\n" +
               "# No programa: Módulos > Inserir chave de licença > Escolher arquivo.\n" +
               Normalizar(chave) + "\n";
    }

    // ---------- JSON da licença ----------

    private static readonly JsonWriterOptions Escrita = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = false };

    /// <summary>
    /// These bytes are what gets signed, with a fixed field order. doc and srv are left out when
    /// null, while exp is written as null. The relaxed encoder keeps accented letters literal.
    /// </summary>
    internal static byte[] Serializar(LicencaDados d)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Escrita))
        {
            w.WriteStartObject();
            w.WriteNumber("v", d.Versao);
            w.WriteString("id", d.Id);
            w.WriteString("cli", d.Cliente);
            if (d.Documento is not null) w.WriteString("doc", d.Documento);
            w.WriteString("plano", d.Plano);
            w.WriteStartArray("mod");
            foreach (var m in d.Modulos) w.WriteStringValue(m);
            w.WriteEndArray();
            w.WriteString("emi", d.EmitidaEm.ToString(FormatoEmissao, CultureInfo.InvariantCulture));
            if (d.ValidaAte is { } ate) w.WriteString("exp", ate.ToString(FormatoData, CultureInfo.InvariantCulture));
            else w.WriteNull("exp");
            w.WriteNumber("car", d.DiasCarencia);
            w.WriteNumber("cx", d.MaxCaixas);
            w.WriteString("inst", d.Instalacao);
            if (d.Servidor is not null) w.WriteString("srv", d.Servidor);
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    private static LicencaDados Interpretar(byte[] payload)
    {
        LicencaDados dados;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object) throw LicencaInvalidaException.De(MotivoLicenca.DadosInvalidos);

            int versao = Inteiro(raiz, "v");
            // This LicencaInvalidaException is not in the catch filter, so it passes through
            // unchanged.
            if (versao > 1) throw LicencaInvalidaException.De(MotivoLicenca.VersaoMaisNova);

            dados = new LicencaDados
            {
                Versao = versao,
                Id = Texto(raiz, "id")!,
                Cliente = Texto(raiz, "cli")!,
                Documento = Texto(raiz, "doc", opcional: true),
                Plano = Texto(raiz, "plano")!,
                Modulos = Lista(raiz, "mod"),
                EmitidaEm = DateTime.ParseExact(Texto(raiz, "emi")!, FormatoEmissao, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                ValidaAte = Texto(raiz, "exp", opcional: true) is { } exp
                    ? DateOnly.ParseExact(exp, FormatoData, CultureInfo.InvariantCulture, DateTimeStyles.None)
                    : null,
                DiasCarencia = Inteiro(raiz, "car"),
                MaxCaixas = Inteiro(raiz, "cx"),
                Instalacao = Texto(raiz, "inst")!,
                Servidor = Texto(raiz, "srv", opcional: true),
            };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or OverflowException)
        {
            // Missing fields, wrong JSON types, bad dates and numbers out of int range all become
            // DadosInvalidos.
            throw LicencaInvalidaException.De(MotivoLicenca.DadosInvalidos);
        }

        // Signed data still has to pass the same rules Assinar applies.
        if (dados.Problemas().Count > 0) throw LicencaInvalidaException.De(MotivoLicenca.DadosInvalidos);
        return dados;
    }

    // Campo ausente (KeyNotFoundException) ou do tipo errado (InvalidOperationException):
    // qualquer um deles vira "dados inválidos" no Interpretar.
    private static int Inteiro(JsonElement r, string campo) => r.GetProperty(campo).GetInt32();

    private static string? Texto(JsonElement r, string campo, bool opcional = false)
    {
        // A missing field and JSON null are treated alike: null for optional fields,
        // KeyNotFoundException otherwise.
        if (!r.TryGetProperty(campo, out var v) || v.ValueKind == JsonValueKind.Null)
        {
            if (!opcional) throw new KeyNotFoundException(campo);
            return null;
        }
        // Tipo errado do JSON (um número onde se espera texto) é FormatException.
        if (v.ValueKind != JsonValueKind.String) throw new FormatException(campo);
        return v.GetString();
    }

    private static IReadOnlyList<string> Lista(JsonElement r, string campo)
    {
        // GetProperty throws KeyNotFoundException when the field is missing. An empty array is
        // accepted here.
        var arranjo = r.GetProperty(campo);
        if (arranjo.ValueKind != JsonValueKind.Array) throw new FormatException(campo);
        var itens = new List<string>();
        foreach (var e in arranjo.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.String) throw new FormatException(campo);
            itens.Add(e.GetString()!);
        }
        return itens;
    }
}
