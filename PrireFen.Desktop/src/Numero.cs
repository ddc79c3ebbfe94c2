using System;
using System.Globalization;
using System.Linq;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>Leitura e formatação de valores digitados no padrão brasileiro (vírgula decimal).</summary>
public static class Numero
{
    private static readonly CultureInfo PtBr = new("pt-BR");

    public static bool TentarLer(string? texto, out decimal valor)
    {
        valor = 0;
        // Empty or whitespace text counts as valid and reads as zero.
        if (string.IsNullOrWhiteSpace(texto)) return true;

        // "3.5" digitado num campo de PIX/troco viraria 35 com o NumberGroupSeparator do pt-BR
        string t = texto.Trim().Replace("R$", "").Replace("%", "").Trim();
        if (!t.Contains(',') && t.Count(c => c == '.') == 1)
            t = t.Replace('.', ',');

        // A cultura já diz o que é separador de milhar e o que é decimal — padrão brasileiro,
        // o único formato que este sistema usa em toda a interface
        return decimal.TryParse(t, NumberStyles.Number, PtBr, out valor);
    }

    public static decimal Ler(string? texto, string campo)
    {
        if (!TentarLer(texto, out decimal valor))
            throw new RegraNegocioException($"Valor inválido em \"{campo}\": {texto}");
        return valor;
    }

    /// <summary>
    /// Always two decimals with thousands grouping, so 1234.5 gives "1.234,50".
    /// </summary>
    public static string Moeda(decimal v) => v.ToString("N2", PtBr);
    /// <summary>
    /// Up to three decimals with trailing zeros dropped, so 2.500 gives "2,5".
    /// </summary>
    public static string Qtd(decimal v) => v.ToString("0.###", PtBr);
}
