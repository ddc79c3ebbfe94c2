using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Lê arquivos OFX (SGML de extratos bancários), inclusive os que vêm sem o
/// fechamento das tags <c>&lt;/STMTTRN&gt;</c> — o formato usado por bancos como
/// a C6, em que cada lançamento traz <c>TRNTYPE</c>, <c>DTPOSTED</c>, <c>TRNAMT</c>,
/// <c>FITID</c>, <c>CHECKNUM</c> e <c>MEMO</c>.
/// </summary>
public static class LeitorOfx
{
    /// <summary>
    /// The cap is 30 × 1024 × 1024 = 31,457,280 bytes. It is checked against the file length before
    /// anything is read.
    /// </summary>
    private const int TamanhoMaximo = 30 * 1024 * 1024; // 30 MB

    /// <summary>Lê e decodifica um arquivo: respeita UTF-8 ou Windows-1252.</summary>
    public static ExtratoOfx LerArquivo(string caminho)
    {
        var info = new FileInfo(caminho);
        if (!info.Exists)
        {
            throw new RegraNegocioException("Arquivo não encontrado.");
        }

        // Rejecting here means an oversized file is never loaded into memory by ReadAllBytes.
        if (info.Length > TamanhoMaximo)
        {
            throw new RegraNegocioException("Arquivo grande demais para um extrato OFX.");
        }

        var bytes = File.ReadAllBytes(caminho);
        return Ler(Decodificar(bytes));
    }

    public static string Decodificar(byte[] bytes)
    {
        // O cabeçalho do OFX declara ENCODING; quando não declara, assume-se
        // UTF-8 e, em falta, Windows-1252 (Latin-1).
        var inicio = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 400)).ToUpperInvariant();
        // With throwOnInvalidBytes set, invalid UTF-8 raises DecoderFallbackException instead of
        // becoming U+FFFD. That exception is what sends decoding to Windows-1252.
        var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        if (inicio.Contains("UTF-8") || inicio.Contains("ENCODING=\"UTF-8\""))
        {
            try
            {
                // GetString keeps a leading byte order mark, so it is stripped here.
                return utf8.GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException) { /* cai para Windows-1252 */ }
        }

        try
        {
            return utf8.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            try
            {
                // On .NET, code page 1252 is only available after this provider is registered.
                // Without it, GetEncoding(1252) throws.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
            catch
            {
                // Latin-1 maps every byte to a character, so this last step cannot fail to decode.
                return Encoding.Latin1.GetString(bytes);
            }
        }
    }

    // Cada lançamento do OFX é delimitado por <STMTTRN> e </STMTTRN> — e, nos
    // arquivos do C6, a conversão SGML omite o fechamento. O corpo do lançamento
    // começa logo depois de <STMTTRN> e é copiado até o fechamento dele, até o
    // próximo <STMTTRN> ou até o fim da lista de transações.
    private static readonly Regex Bloco = new(
        @"<STMTTRN>(.*?)(</STMTTRN>|(?=<STMTTRN>)|(?=</BANKTRANLIST>))",
        RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static ExtratoOfx Ler(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto) || texto.IndexOf("<OFX", StringComparison.OrdinalIgnoreCase) < 0)
        {
            throw new RegraNegocioException("O arquivo não parece ser um extrato OFX (falta a marca <OFX>). No site do banco, exporte o extrato em formato OFX/Money.");
        }

        // Tags SGML do OFX: a leitura começa na marca <OFX>, ignorando cabeçalhos.
        var corpo = texto[texto.IndexOf("<OFX", StringComparison.OrdinalIgnoreCase)..];
        var transacoes = new List<TransacaoOfx>();
        var contagemSemFitId = new Dictionary<string, int>();
        var fitIdsVistos = new HashSet<string>(StringComparer.Ordinal);
        var duplicados = new Dictionary<string, int>(StringComparer.Ordinal);

        // The lookaheads do not consume the next <STMTTRN>, so it can open the next match. A final
        // block followed by none of the three terminators is not matched.
        foreach (Match match in Bloco.Matches(corpo))
        {
            var bloco = match.Groups[1].Value;
            // DTUSER is used only when DTPOSTED is missing or unreadable.
            var data = LerData(Valor(bloco, "DTPOSTED")) ?? LerData(Valor(bloco, "DTUSER"));
            var valorTexto = Valor(bloco, "TRNAMT");
            // An entry without a readable date or amount is skipped, not counted and not reported.
            if (data is null || valorTexto is null || !TentarDecimal(valorTexto, out var valor))
            {
                continue;
            }

            var memo = Valor(bloco, "MEMO");
            var nome = Valor(bloco, "NAME");
            // A case-insensitive Distinct keeps NAME alone when MEMO repeats it. For example,
            // "PIX" and "pix" give "PIX".
            var descricao = string.Join(" · ", new[] { nome, memo }
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(descricao)) descricao = Valor(bloco, "TRNTYPE") ?? "Lançamento do extrato";

            var fitid = Valor(bloco, "FITID") ?? "";
            if (string.IsNullOrWhiteSpace(fitid))
            {
                // Sem FITID no extrato: identificador sintético estável.
                var chave = $"{data:yyyyMMdd}|{valor.ToString(CultureInfo.InvariantCulture)}|{descricao}|{Valor(bloco, "CHECKNUM")}";
                // The per-key counter separates identical entries. Two equal lines on one day hash
                // "...#1" and "...#2", so re-reading the same file in the same order gives the
                // same identifiers.
                contagemSemFitId[chave] = contagemSemFitId.GetValueOrDefault(chave) + 1;
                // Hash yields 32 hex characters, so these identifiers are 36 long and the "H:" and
                // "D:" ones are 34. All stay within the 80 limit.
                fitid = "SEM:" + Hash(chave + "#" + contagemSemFitId[chave]);
            }
            else
            {
                fitid = fitid.Trim();
                if (fitid.Length > 80) fitid = "H:" + Hash(fitid); // muito longo para o índice único
                // Only real FITIDs (after hashing) are tracked. Synthetic "SEM:" identifiers never
                // enter this set.
                if (!fitIdsVistos.Add(fitid))
                {
                    // Mesmo identificador repetido num lançamento diferente: preserva-se o extrato.
                    var chaveDuplicada = $"{fitid}|{data:yyyyMMdd}|{Math.Round(valor, 2).ToString(CultureInfo.InvariantCulture)}|{descricao}";
                    duplicados[chaveDuplicada] = duplicados.GetValueOrDefault(chaveDuplicada) + 1;
                    fitid = "D:" + Hash(chaveDuplicada + "#" + duplicados[chaveDuplicada]);
                }
            }

            transacoes.Add(new TransacaoOfx(
                Fitid: fitid,
                Data: data.Value,
                Valor: Math.Round(valor, 2),
                Memo: Entidades(descricao),
                TipoFatura: Valor(bloco, "TRNTYPE")));
        }

        // Only the first <LEDGERBAL> is used. The search runs from there to the end of the text,
        // not just inside the aggregate.
        var saldoTexto = ValorDepois(corpo, "LEDGERBAL", "BALAMT");

        return new ExtratoOfx
        {
            Banco = Valor(corpo, "BANKID") ?? Valor(corpo, "ORG"),
            Agencia = Valor(corpo, "BRANCHID"),
            Conta = Valor(corpo, "ACCTID"),
            Inicio = LerData(Valor(corpo, "DTSTART")),
            Fim = LerData(Valor(corpo, "DTEND")),
            SaldoFinal = saldoTexto is not null && TentarDecimal(saldoTexto, out var s) ? s : null,
            DataSaldo = LerData(ValorDepois(corpo, "LEDGERBAL", "DTASOF")),
            Transacoes = transacoes,
        };
    }

    /// <summary>Valor entre a tag e o fim da linha — funciona tanto com tag fechada quanto aberta (SGML).</summary>
    private static string? Valor(string texto, string tag)
    {
        var match = Regex.Match(texto, "<" + tag + @">\s*([^<\r\n]*)", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        var valor = match.Groups[1].Value.Trim();
        // Empty values become null so the ?? fallbacks in the callers apply.
        return valor.Length == 0 ? null : valor;
    }

    private static string? ValorDepois(string texto, string agregado, string tag)
    {
        // Procura dentro do bloco agregado (ex.: <LEDGERBAL> ... <BALAMT>)
        var inicio = texto.IndexOf("<" + agregado + ">", StringComparison.OrdinalIgnoreCase);
        return inicio < 0 ? null : Valor(texto[inicio..], tag);
    }

    private static string Entidades(string s) => WebUtility.HtmlDecode(s).Trim();

    public static DateOnly? LerData(string? v)
    {
        // Only the first 8 characters are read, so time and time zone (yyyyMMddHHmmss[...]) are
        // ignored.
        if (string.IsNullOrWhiteSpace(v) || v.Length < 8) return null;
        return DateOnly.TryParseExact(v[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)
            ? data : null;
    }

    /// <summary>Aceita o decimal OFX (ponto) e o brasileiro (vírgula, com milhar por ponto).</summary>
    public static bool TentarDecimal(string v, out decimal valor)
    {
        var s = v.Trim().Replace(" ", "");
        if (s.Contains(',') && s.Contains('.'))
        {
            // The separator that appears last is taken as the decimal point. "1.234,56" and
            // "1,234.56" both become "1234.56", and "12,50" becomes "12.50".
            s = s.LastIndexOf(',') > s.LastIndexOf('.')
                ? s.Replace(".", "").Replace(',', '.')
                : s.Replace(",", "");
        }
        else if (s.Contains(','))
        {
            s = s.Replace(',', '.');
        }

        // AllowThousands is not set, so "1.234.567" fails. A lone dot is decimal, so "1.234"
        // parses as 1.234.
        return decimal.TryParse(s, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out valor);
    }

    private static string Hash(string s) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s)))[..32];
}
