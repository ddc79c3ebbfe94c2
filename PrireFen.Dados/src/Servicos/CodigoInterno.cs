/*
 * Builds and parses a 13-character internal code: 'W', a type character, an 8-digit id, a 2-digit
 * suffix and a check digit.
 */
namespace PrireFen.Dados.Servicos;

public readonly record struct CodigoInterno(TipoCodigoInterno Tipo, int Id, int Sufixo = 0)
{
    public override string ToString()
    {
        var corpo = $"W{(char)Tipo}{Id:00000000}{Sufixo:00}";
        return corpo + Digito(corpo);
    }
    public static bool TentarLer(string texto, out CodigoInterno c)
    {
        c = default;
        var t = (texto ?? "").Trim().ToUpperInvariant();
        // Only 8 id digits and 2 suffix digits are read, so only ids 0–99999999 and suffixes 0–99
        // parse back.
        if (t.Length != 13 || t[0] != 'W') return false;
        for (int i = 2; i < t.Length; i++) if (!char.IsAsciiDigit(t[i])) return false;
        if (!Enum.IsDefined((TipoCodigoInterno)t[1])) return false;
        if (t[12] != Digito(t[..12])) return false;
        c = new CodigoInterno((TipoCodigoInterno)t[1], int.Parse(t.AsSpan(2, 8)), int.Parse(t.AsSpan(10, 2)));
        return true;
    }
    /// <summary>
    /// Weighted sum skips 'W': digits at even positions count triple; sum 47 gives check digit
    /// (10-7)%10=3, sum 50 gives 0.
    /// </summary>
    static char Digito(string corpo)
    {
        int soma = 0;
        for (int i = 1; i < corpo.Length; i++)
            soma += (char.IsAsciiDigit(corpo[i]) ? corpo[i] - '0' : corpo[i] - 'A') * (i % 2 == 0 ? 3 : 1);
        return (char)('0' + (10 - soma % 10) % 10);
    }
}
