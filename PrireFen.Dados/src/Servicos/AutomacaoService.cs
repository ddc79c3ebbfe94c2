using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dados;
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;
/// <summary>Tipos, conexões e rótulos de dispositivo.</summary>
public static class TiposDispositivo
{
    /// <summary>
    /// Written in the format that Carga.Hex accepts.
    /// </summary>
    public const string ComandoGavetaPadrao = "1B 70 00 19 FA";
    public static string Nome(TipoDispositivo t) => t switch
    {
        TipoDispositivo.Cancela => "Cancela",
        TipoDispositivo.Rele => "Relé",
        TipoDispositivo.Sensor => "Sensor",
        TipoDispositivo.Balanca => "Balança",
        TipoDispositivo.Gaveta => "Gaveta de dinheiro",
        TipoDispositivo.Impressora => "Impressora térmica",
        TipoDispositivo.Leitor => "Leitor de código",
        TipoDispositivo.Catraca => "Catraca",
        _ => "Outro",
    };

    public static string Nome(ConexaoDispositivo c) => c switch
    {
        ConexaoDispositivo.TcpHttp => "HTTP (rede)",
        ConexaoDispositivo.Tcp => "TCP (rede)",
        ConexaoDispositivo.Serial => "Serial (COM)",
        ConexaoDispositivo.Impressora => "Impressora do Windows",
        _ => "Nenhuma",
    };

    /// <summary>Tipos que recebem um comando para acionar hardware (por botão ou automação).</summary>
    public static bool Acionavel(TipoDispositivo t) => t is TipoDispositivo.Cancela or TipoDispositivo.Rele or TipoDispositivo.Catraca;
    /// <summary>Tipos que possuem regras de automação (reagem a eventos do sistema).</summary>
    public static bool TemRegras(TipoDispositivo t) => t is TipoDispositivo.Sensor or TipoDispositivo.Leitor;
    /// <summary>Tipos que podem ser o alvo de uma regra (são acionáveis ou têm o próprio comando disparado).</summary>
    public static bool PodeSerAlvo(TipoDispositivo t) => Acionavel(t) || t is TipoDispositivo.Gaveta or TipoDispositivo.CartaoPoscomp;
    /// <summary>Conexões que dependem do terminal (COM e impressora) — o fluxo da configuração fica restrito a um terminal.</summary>
    public static bool ConexaoLocal(ConexaoDispositivo c) => c is ConexaoDispositivo.Serial or ConexaoDispositivo.Impressora;
    /// <summary>Tipos que exigem um terminal: balança e gaveta de dinheiro.</summary>
    public static bool ExigeTerminal(TipoDispositivo t) => t is TipoDispositivo.Balanca or TipoDispositivo.Gaveta;
}

/// <summary>
/// Regra de automação (sensor ou leitor de código).
/// <para>Condição (opcional): a regra só corresponde se o texto informado estiver contido na etiqueta ou no valor — sem diferenciar maiúsculas nem acentos.</para>
/// <para>Opcionalmente dispara automaticamente, para o dispositivo escolhido, o comando dele.</para>
/// </summary>
public class RegraAutomacao
{
    public string? Contem { get; set; }
    public int DispositivoId { get; set; }
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public CondicaoRegra? Condicao { get; set; }

    /// <summary>Se o texto de <see cref="Contem"/> estiver contido na etiqueta ou no valor (sem diferenciar maiúsculas nem acentos) — sempre corresponde se estiver vazio.</summary>
    public bool Corresponde(string? tipo, string? valor)
    {
        // An empty or blank condition matches every event.
        if (string.IsNullOrWhiteSpace(Contem)) return true;
        var trecho = Contem.Trim();
        var cmp = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;
        const System.Globalization.CompareOptions opt = System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace;
        // IgnoreNonSpace ignores accents, so "cafe" matches "Café". A null label or value is
        // searched as an empty string and can only match through the other one.
        return cmp.IndexOf(tipo ?? "", trecho, opt) >= 0 || cmp.IndexOf(valor ?? "", trecho, opt) >= 0;
    }
}

/// <summary>
/// Parâmetros técnicos de um dispositivo, guardados como JSON na coluna de parâmetros. Todos os campos são opcionais e
/// há uma versão "efetiva" de cada um, com o padrão quando estão ausentes ou fora do intervalo — então o código não precisa checar se
/// está preenchido. A limpeza dos que não se aplicam ao tipo/conexão escolhidos fica em <see cref="Limpar"/> e é feita na administração.
/// </summary>
public class ParametrosDispositivo
{
    /// <summary>
    /// Names are written in camelCase and read without regard to case. Null fields are left out, so
    /// the stored JSON holds only what was filled in.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    // -- HTTP --
    public int? TimeoutMs { get; set; }
    public string? Metodo { get; set; }
    public string? Cabecalhos { get; set; }
    public string? TipoConteudo { get; set; }
    public string? Corpo { get; set; }
    /// <summary>Autenticação do hardware: "basic" (usuário/senha em claro, Base64) ou "digest" (desafio-resposta).</summary>
    public string? Autenticacao { get; set; }
    public string? Usuario { get; set; }
    public string? SenhaProtegida { get; set; }

    // -- comando + carga (TCP, serial, impressora do Windows) --
    public string? Comando { get; set; }
    /// <summary>Como a carga é interpretada: Texto ou Hex.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public FormatoCarga? Formato { get; set; }
    public bool? LerResposta { get; set; }

    // -- serial --
    public int? Baud { get; set; }
    public string? Paridade { get; set; }
    public int? BitsDados { get; set; }
    public string? BitsParada { get; set; }
    public bool? DtrRts { get; set; }

    // -- pulso --
    public bool? Pulso { get; set; }
    public int? PulsoMs { get; set; }
    public string? Comando2 { get; set; }
    public string? Url2 { get; set; }
    public string? Corpo2 { get; set; }
    /// <summary>Protocolo da balança: <c>Toledo</c> ou <c>Continuo</c>.</summary>
    public string? Protocolo { get; set; }
    /// <summary>Comando de leitura do protocolo Toledo (ex.: <c>05</c>). Vazio lê em modo contínuo; ausente usa o padrão.</summary>
    public string? Solicitacao { get; set; }
    public int? CasasDecimais { get; set; }
    public int? Tentativas { get; set; }

    // -- regras de automação (sensor / leitor) --
    public List<RegraAutomacao>? Regras { get; set; }
    /// <summary>Por quantos minutos ficam registradas as passagens que a regra de "comanda paga" libera — evita reabrir por acidente. Em branco usa o padrão.</summary>
    public int? SaidaMinutos { get; set; }
    /// <summary>Como o sistema libera uma saída sozinho (comandas integradas e terminal de cobrança). Em branco não libera.</summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    public LiberacaoPagamento? LiberarAoPagar { get; set; }

    // -- valores efetivos (com padrão) --
    [System.Text.Json.Serialization.JsonIgnore]
    public int TimeoutEfetivo => TimeoutMs is > 0 ? TimeoutMs.Value : 3000;
    /// <summary>
    /// Trimmed and uppercased, so " post" becomes "POST".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MetodoEfetivo => !string.IsNullOrWhiteSpace(Metodo) ? Metodo.Trim().ToUpperInvariant() : "GET";
    [System.Text.Json.Serialization.JsonIgnore]
    public FormatoCarga FormatoEfetivo => Formato ?? FormatoCarga.Hex;
    [System.Text.Json.Serialization.JsonIgnore]
    public int BaudEfetivo => Baud is > 0 ? Baud.Value : 9600;
    [System.Text.Json.Serialization.JsonIgnore]
    public string ParidadeEfetiva => !string.IsNullOrWhiteSpace(Paridade) ? Paridade! : "Nenhuma";
    /// <summary>
    /// A value outside 5–8 falls back to 8. For example, 9 gives 8.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int BitsDadosEfetivo => BitsDados is >= 5 and <= 8 ? BitsDados.Value : 8;
    [System.Text.Json.Serialization.JsonIgnore]
    public string BitsParadaEfetivo => !string.IsNullOrWhiteSpace(BitsParada) ? BitsParada! : "1";
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DtrRtsEfetivo => DtrRts ?? true;
    [System.Text.Json.Serialization.JsonIgnore]
    public int PulsoMsEfetivo => PulsoMs is > 0 ? PulsoMs.Value : 1000;
    /// <summary>Protocolo da balança: Toledo (padrão) ou Continuo.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProtocoloEfetivo => !string.IsNullOrWhiteSpace(Protocolo) ? Protocolo! : "Toledo";
    /// <summary>Comando de leitura do protocolo Toledo (padrão <c>05</c>). Vazio em modo contínuo (balança despejando peso).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string SolicitacaoEfetiva => Solicitacao ?? (ProtocoloEfetivo == "Continuo" ? "" : "05");
    /// <summary>
    /// Outside 0–4 the value falls back to 3 decimal places.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int CasasEfetivas => CasasDecimais is >= 0 and <= 4 ? CasasDecimais.Value : 3;
    /// <summary>
    /// Outside 1–10 the value falls back to 3 attempts.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int TentativasEfetivas => Tentativas is >= 1 and <= 10 ? Tentativas.Value : 3;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool DigestEfetivo => string.Equals(Autenticacao, "digest", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The empty list given for null Regras is new on every read and is not stored. Adding to it
    /// changes nothing.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<RegraAutomacao> RegrasEfetivas => Regras ?? [];
    /// <summary>
    /// Valid from 1 minute up to 1440, which is one day. Anything else gives 30.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int SaidaMinutosEfetivo => SaidaMinutos is >= 1 and <= 1440 ? SaidaMinutos.Value : 30;
    [System.Text.Json.Serialization.JsonIgnore]
    public LiberacaoPagamento LiberarAoPagarEfetivo => LiberarAoPagar ?? default;

    public static ParametrosDispositivo Ler(string? json)
    {
        // Any format error becomes empty parameters, and with them no rules, no command and every
        // default. Use LerEstrito where losing a setting must be reported.
        try { return LerEstrito(json); }
        catch (RegraNegocioException) { return new( ); }
    }
    /// <summary>Como <see cref="Ler"/>, mas o JSON inválido levanta <see cref="RegraNegocioException"/> em vez de virar parâmetros vazios — uma regra mal-formada que some em silêncio deixa o cliente sem receber o que era para receber.</summary>
    public static ParametrosDispositivo LerEstrito(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        // A JSON text of "null" deserializes to null and also becomes empty parameters.
        try { return JsonSerializer.Deserialize<ParametrosDispositivo>(json, Opcoes) ?? new(); }
        catch (JsonException) { throw new RegraNegocioException("Os parâmetros do dispositivo estão em um formato inválido."); }
    }
    /// <summary>
    /// The effective values are JsonIgnore, so only the raw optional fields are written.
    /// </summary>
    public string ParaJson() => JsonSerializer.Serialize(this, Opcoes);

    /// <summary>
    /// Zera os campos que não se aplicam ao tipo/conexão escolhidos no formulário, para não ficarem "presos" em parâmetros de uma configuração antiga.
    /// <para>O formulário herda os parâmetros do dispositivo ao abrir. Limpar garante que, por exemplo, o endereço HTTP
    /// de uma catraca HTTP antiga não sobrevive à troca para "Serial".</para>
    /// </summary>
    public ParametrosDispositivo Limpar(TipoDispositivo tipo, ConexaoDispositivo conexao)
    {
        var http = conexao == ConexaoDispositivo.TcpHttp;
        var porta = conexao is ConexaoDispositivo.Tcp or ConexaoDispositivo.Serial or ConexaoDispositivo.Impressora;
        var balanca = tipo == TipoDispositivo.Balanca;

        if (!http)  Metodo = Cabecalhos = TipoConteudo = Corpo = Autenticacao = Usuario = SenhaProtegida = Url2 = Corpo2 = null;
        // Drops the command whenever there is no port connection, and also for a scale. A scale
        // asks for its reading through Solicitacao, not through Comando.
        if (!porta || balanca) { Comando = Comando2 = null; if (!balanca) Formato = null; }
        if (!porta) LerResposta = null;
        if (conexao == ConexaoDispositivo.Impressora) LerResposta = null;
        if (conexao != ConexaoDispositivo.Serial) { Baud = BitsDados = null; Paridade = BitsParada = null; DtrRts = null; }
        if (!balanca) { Solicitacao = Protocolo = null; Tentativas = CasasDecimais = null; }
        if (balanca) { Pulso = null; PulsoMs = null; LerResposta = null; Formato = null; }
        // Runs after the HTTP block, so Url2, Corpo2 and Comando2 survive only when Pulso is
        // exactly true. A null or false Pulso clears the whole second step.
        if (Pulso != true) { Pulso = null; PulsoMs = null; Url2 = Corpo2 = Comando2 = null; }
        if (!TiposDispositivo.TemRegras(tipo) || Regras is { Count: 0 }) Regras = null;
        // Runs after the empty list has been turned into null, so a device with no rules also
        // loses SaidaMinutos. The minutes are kept only while some rule has the ComandaPaga
        // condition; a rule with no condition does not count.
        if (Regras == null || !Regras.Any(r => r.Condicao.GetValueOrDefault() == CondicaoRegra.ComandaPaga)) SaidaMinutos = null;
        // Nunca is stored as null, the same as a blank value.
        if (!TiposDispositivo.Acionavel(tipo) || conexao == ConexaoDispositivo.Nenhuma || LiberarAoPagar == LiberacaoPagamento.Nunca) LiberarAoPagar = null;
        if (conexao == ConexaoDispositivo.Nenhuma) TimeoutMs = null;
        // Without a user name the stored password is dropped too, so a password never stays behind
        // without its user.
        if (string.IsNullOrWhiteSpace(Usuario)) { Usuario = null; SenhaProtegida = null; }
        // Blank strings become null so the WhenWritingNull option leaves them out of the JSON.
        // Only Url2 and TipoConteudo are trimmed; bodies and commands keep their spaces.
        Cabecalhos = Vazio(Cabecalhos); Corpo = Vazio(Corpo); Corpo2 = Vazio(Corpo2); Url2 = Vazio(Url2)?.Trim(); Comando = Vazio(Comando); Comando2 = Vazio(Comando2); TipoConteudo = Vazio(TipoConteudo)?.Trim();
        return this;
    }
    private static string? Vazio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Os cabeçalhos extras do HTTP (um por linha, no formato <c>Nome: valor</c>). Lança <see cref="RegraNegocioException"/>
    /// com a linha que falhou quando ela não segue esse formato.
    /// </summary>
    public List<(string Nome, string Valor)> ListarCabecalhos()
    {
        var itens = new List<(string, string)>();
        // Splits only on '\n'. The Trim below removes a trailing '\r' from CRLF text.
        foreach (var linha in (Cabecalhos ?? "").Split('\n'))
        {
            var txt = linha.Trim();
            if (txt.Length == 0) continue;
            var i = txt.IndexOf(':');
            // Rejects a line with no colon, or one that starts with a colon.
            if (i <= 0) throw new RegraNegocioException($"Cabeçalho inválido: \"{txt}\". Use o formato Nome: valor (um por linha).");
            // Nome de cabeçalho é um token: aceita letras, dígitos e os caracteres !#$%&'*+.^_`|~-, nada mais.
            var nome = txt[..i].Trim();
            if (!Regex.IsMatch(nome, "^[A-Za-z0-9!#$%&'*+.^_`|~-]+$")) throw new RegraNegocioException($"Nome de cabeçalho inválido: \"{nome}\".");
            // The value is everything after the first colon and may hold more colons or be empty.
            // For example, "X-A: a:b" gives "a:b".
            itens.Add((nome, txt[(i + 1)..].Trim()));
        }
        return itens;
    }

}

/// <summary>
/// Montagem e conversão da carga (comando/corpo) de um dispositivo. São funções puras — sem rede, porta nem arquivo —, testáveis à parte.
/// </summary>
public static class Carga
{
    /// <summary>
    /// Converte o texto do comando na sequência de bytes que vai ao hardware. <paramref name="formato"/> diz como interpretar:
    /// <c>Texto</c> envia os caracteres (com <c>\r</c>, <c>\n</c>, <c>\t</c> e <c>\xHH</c>); <c>Hex</c> interpreta como bytes em hex.
    /// </summary>
    public static byte[] Ler(string? texto, FormatoCarga formato)
        => string.IsNullOrEmpty(texto) ? [] : formato == FormatoCarga.Hex ? Hex(texto) : Texto(texto);

    /// <summary>Converte a sequência de bytes em hex, por exemplo <c>1B 70 00 19 FA</c>. Aceita prefixo <c>0x</c> e separadores. Recusa bytes incompletos.</summary>
    public static byte[] Hex(string texto)
    {
        // The 0x prefix is turned into a space before the separators are stripped. For example,
        // "0x1B,0x70" becomes "1B70", which gives the bytes 1B 70.
        var b = Regex.Replace(texto, "0[xX]", " ");        // prefixo 0x tira
        b = Regex.Replace(b, @"[\s,;:\-]", "");            // espaço, vírgula, ponto e vírgula, dois-pontos e hífen
        // Input made only of separators or prefixes gives no bytes and no error.
        if (b.Length == 0) return [];
        if (!Regex.IsMatch(b, "^[0-9A-Fa-f]+$")) throw new RegraNegocioException($"Comando em hexadecimal inválido: \"{Curto(texto)}\". Use só 0-9 e A-F, ex.: 1B 70 00 19 FA.");
        // An odd digit count is rejected instead of padded. For example, "1B 7" has three digits
        // and fails.
        if (b.Length % 2 != 0) throw new RegraNegocioException($"Comando em hexadecimal incompleto: \"{Curto(texto)}\". Cada byte tem 2 dígitos (ex.: 05, 1B).");
        return Convert.FromHexString(b);
    }

    /// <summary>
    /// Troca os escapes do comando de texto pelos bytes: <c>\r</c>, <c>\n</c>, <c>\t</c>, <c>\0</c>, <c>\\</c> e <c>\xHH</c>. O resto vai como está
    /// (cada caractere precisa ser um byte, 0–255). Nada é adicionado: se o dispositivo precisa de um terminador, digite-o no comando — <c>\r</c> ou <c>\n</c>.
    /// </summary>
    public static byte[] Texto(string texto)
    {
        var saida = new List<byte>(texto.Length);
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];
            if (c == '\\' && i + 1 < texto.Length)
            {
                switch (texto[i + 1])
                {
                    case 'r': saida.Add(0x0D); i++; continue;
                    case 'n': saida.Add(0x0A); i++; continue;
                    case 't': saida.Add(0x09); i++; continue;
                    case '0': saida.Add(0x00); i++; continue;
                    case '\\': saida.Add(0x5C); i++; continue;
                    case 'x' when i + 3 < texto.Length && Uri.IsHexDigit(texto[i + 2]) && Uri.IsHexDigit(texto[i + 3]):
                        // "\x1B" becomes byte 0x1B. i moves 3 here and 1 more in the loop,
                        // skipping all four characters. The guard above needs both digits present,
                        // so "\x1" or "\xZZ" falls through and is sent literally.
                        saida.Add(Convert.ToByte(texto.Substring(i + 2, 2), 16)); i += 3; continue;
                }
            }
            // An unknown escape such as "\q", or a backslash at the very end, reaches here and is
            // sent as a plain 0x5C byte. Characters from 0x80 to 0xFF go out as one byte each.
            if (c > 0xFF) throw new RegraNegocioException($"O caractere \"{c}\" não pode ser enviado ao dispositivo. Use \\xHH para bytes especiais.");
            saida.Add((byte)c);
        }
        return [.. saida];
    }

    /// <summary>Bytes em hex separado por espaço, para log e exibição: <c>1B 70 00 19 FA</c>.</summary>
    public static string ParaHex(ReadOnlySpan<byte> b)
    {
        var sb = new StringBuilder(b.Length * 3);
        foreach (var x in b)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(x.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>Representação textual dos bytes para o log: texto (com <c>\r</c> e <c>\n</c> aparentes) quando são imprimíveis, hex caso contrário.</summary>
    public static string Exibir(ReadOnlySpan<byte> b, int max = 200)
    {
        if (b.Length == 0) return "(sem bytes)";
        var corte = b.Length > max ? b[..max] : b;
        var imprimivel = true;
        foreach (var x in corte)
            if ((x < 32 && x is not (9 or 10 or 13)) || x > 126) { imprimivel = false; break; }
        // Latin1 maps each byte to the character with the same code, so the text matches the bytes
        // one to one.
        var texto = imprimivel ? Encoding.Latin1.GetString(corte).Replace("\r", "\\r").Replace("\n", "\\n") : ParaHex(corte);
        // Only the first max bytes are shown, and "…" marks that the output was cut.
        return b.Length > max ? texto + "…" : texto;
    }

    /// <summary>
    /// Keeps error messages short by showing at most 40 characters of the input.
    /// </summary>
    private static string Curto(string s) => s.Length <= 40 ? s : s[..40] + "…";
}

/// <summary>Uma leitura do peso.</summary>
public record LeituraPeso(SituacaoPeso Situacao, decimal? Kg, string? Mensagem = null)
{
    /// <summary>Se o peso veio completo.</summary>
    public bool Ok => Situacao == SituacaoPeso.Ok && Kg.HasValue;
}
