using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Buffers.Text;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Lacre (HMAC) das marcas gravadas no registro da licença, para que uma marca
/// alterada fora do programa não seja aceita.
/// </summary>
internal static class LacreLicenca
{
    // Fixa no código: mudar uma letra torna ilegíveis todos os lacres gerados até então.
    private static readonly byte[] Chave = SHA256.HashData(
        Encoding.UTF8.GetBytes("<chave-do-lacre>"));

    /// <summary>
    /// Writer and reader share this format; changing it makes every stored record fail to parse and
    /// read as not intact.
    /// </summary>
    internal const string Formato = "yyyy-MM-dd";

    /// <summary>Dezesseis bytes do HMAC em Base64URL: 22 caracteres.</summary>
    internal static string De(string nomeDaChave, Guid instalacao, string campos) =>
        Base64Url.EncodeToString(HMACSHA256.HashData(Chave, Encoding.UTF8.GetBytes($"{nomeDaChave}|{instalacao:N}|{campos}")).AsSpan(0, 16));

    /// <summary>
    /// De always yields 22 ASCII characters; a seal of any other byte length simply compares false.
    /// </summary>
    internal static bool Confere(string nomeDaChave, Guid instalacao, string campos, string lacre) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(De(nomeDaChave, instalacao, campos)), Encoding.UTF8.GetBytes(lacre));

    internal static string Data(DateOnly d) => d.ToString(Formato, CultureInfo.InvariantCulture);

    internal static bool Data(string texto, out DateOnly d) =>
        DateOnly.TryParseExact(texto, Formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
}
