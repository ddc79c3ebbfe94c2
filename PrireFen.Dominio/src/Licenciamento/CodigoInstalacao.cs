using System.Text;

namespace PrireFen.Dominio.Licenciamento;

/// <summary>
/// O código de instalação: o que o cliente ditar para virar licença no 0800.
/// São 12 caracteres em três grupos de quatro — <c>8K7F-3M9A-DE4T</c> —, gerados a partir do
/// identificador da instalação. 11 caracteres de dados e um de verificação mod 32, então
/// trocar um caractere na ligação é detectado antes de virar licença errada (EPIC-004 §B.1).
/// </summary>
public static partial class CodigoInstalacao
{
    /// <summary>Caracteres do código de instalação, sem traços.</summary>
    public const int Tamanho = 12;

    /// <summary>O código do servidor: o endereço onde o cliente se conecta — <c>SRV1-PR7K</c>.
    /// Vai nos códigos de PDV, para a ativação descer já apontada para ele (EPIC-004 §B.2).</summary>
    public const int TamanhoServidor = 4;

    // Os 32, sem I, L, O, U: não se confundem na tela nem no papel.
    internal const string Alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The seed is a versioned prefix plus the Guid in N form, so a Guid always gives the same
    /// code. Changing the prefix changes every code.
    /// </summary>
    public static string De(Guid instalacao) => Gerar("obveria-commerce/instalacao/v1:" + instalacao.ToString("N"), Tamanho - 1);

    /// <summary>O código do servidor pelo identificador dele — <c>SRV1-PR7K</c>. Trim na semente:
    /// o arquivo do servidor cola o identificador com a quebra de linha, e isso não pode mudar o código.</summary>
    public static string DeServidor(string identificador) => Gerar("obveria-commerce/servidor/v1:" + identificador.Trim(), TamanhoServidor - 1);

    /// <summary>O código como se dita. <paramref name="codigo"/> nulo volta vazio; com tamanho fora do padrão volta como está.</summary>
    public static string Formatar(string? codigo) =>
        codigo is null
            ? ""
            : codigo.Length == Tamanho
                ? $"{codigo[..4]}-{codigo[4..8]}-{codigo[8..]}"
                : codigo;

    /// <summary>
    /// Aceita o que o cliente trouxer: com ou sem prefixo, com traço, espaço, minúsculas ou letras
    /// parecidas (o O é zero, o I e L são um). Falha quando o caractere de verificação não confere.
    /// </summary>
    public static bool TentarNormalizar(string? digitado, out string codigo) => Normalizar(digitado, Tamanho, out codigo);

    /// <summary>O código do servidor como se digita — <c>SRV1-XXXX</c> (EPIC-004 §B.2).</summary>
    public static bool TentarNormalizarServidor(string? digitado, out string codigo) => Normalizar(digitado, TamanhoServidor, out codigo);

    // Prefixo com que o código do servidor é ditado (SRV1-XXXX).
    private const string PrefixoServidor = "SRV1";

    /// <summary>
    /// Tira traços e espaços, passa a maiúsculas, troca O por 0 e I, L por 1 e tira o prefixo do
    /// servidor. Só aceita o tamanho pedido, as letras do alfabeto e o verificador certo; o código
    /// sai sem traços (vazio quando falha).
    /// </summary>
    private static bool Normalizar(string? digitado, int tamanho, out string codigo)
    {
        codigo = "";
        if (digitado is null) return false;
        var s = new StringBuilder(digitado.Length);
        foreach (var c in digitado)
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            s.Append(char.ToUpperInvariant(c) switch { 'O' => '0', 'I' or 'L' => '1', var m => m });
        }
        var texto = s.ToString();
        if (tamanho == TamanhoServidor && texto.Length == PrefixoServidor.Length + tamanho && texto.StartsWith(PrefixoServidor, StringComparison.Ordinal))
            texto = texto[PrefixoServidor.Length..];
        if (texto.Length != tamanho) return false;

        var valores = new int[tamanho];
        for (var i = 0; i < tamanho; i++)
        {
            valores[i] = Alfabeto.IndexOf(texto[i]);
            if (valores[i] < 0) return false;
        }
        if (Verificador(valores.AsSpan(0, tamanho - 1)) != valores[tamanho - 1]) return false;

        codigo = texto;
        return true;
    }

    /// <summary>
    /// Each character takes the next 5 bits of the hash, read through a 16-bit window so bits can
    /// cross a byte boundary. For i = 1, bits 5 to 9 are read: the window is hash[0]&lt;&lt;8 |
    /// hash[1], shifted right by 6 and masked to 5 bits.
    /// </summary>
    private static string Gerar(string semente, int dados)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(semente));

        var valores = new int[dados + 1];
        for (var i = 0; i < dados; i++)
        {
            var primeiro = i * 5;
            var janela = hash[primeiro / 8] << 8 | hash[primeiro / 8 + 1];
            valores[i] = janela >> (11 - primeiro % 8) & 31;
        }

        valores[dados] = Verificador(valores.AsSpan(0, dados));
        return string.Concat(valores.Select(v => Alfabeto[v]));
    }

    /// <summary>Cada valor vezes um peso que alterna 2,1,2,1 da direita para a esquerda; os produtos
    /// somam seus dígitos em base 32, e o complemento da soma, módulo 32, é o verificador (0 a 31).</summary>
    private static int Verificador(ReadOnlySpan<int> valores)
    {
        var soma = 0;
        var peso = 2;
        for (var i = valores.Length - 1; i >= 0; i--)
        {
            var produto = peso * valores[i];
            soma += produto / 32 + produto % 32;
            peso = peso == 2 ? 1 : 2;
        }
        // For values 3, 20: 20×2 = 40 gives 1 + 8 = 9, and 3×1 gives 3, for a sum of 12 and a
        // check of (32 − 12) % 32 = 20. The outer % 32 turns a sum that is a multiple of 32 into
        // 0, not 32.
        return (32 - soma % 32) % 32;
    }
}
