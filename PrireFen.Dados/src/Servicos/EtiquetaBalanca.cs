using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Etiqueta de balança EAN-13 com valor variável:
///   2 · CCCCC · VVVVVV · D
///      ↑ 5 dígitos     ↑ 6 dígitos          ↑ dígito verificador EAN-13
/// O prefixo 2 marca "produto de balança"; o valor tanto pode ser PESO quanto PREÇO — quem decide o que
/// o valor significa é o produto.</summary>
public static class EtiquetaBalanca
{
    /// <summary>Chave em configuracoes com os prefixos aceitos como "etiqueta de balança" — vírgulas entre
    /// os prefixos; cada entrada tem de ser um prefixo de 2 dígitos começando por 2.</summary>
    public const string ChavePrefixos = "balanca.prefixos";

    public static readonly IReadOnlyList<string> PrefixosPadrao = new[] { "20", "21", "22", "23" };

    internal sealed record PrefixosBalanca(IReadOnlySet<string>? Aceita);

    internal static PrefixosBalanca Prefixos(AppDbContext db)
    {
        var raw = db.Configuracoes.AsNoTracking().Where(c => c.Chave == ChavePrefixos)
            .Select(c => c.Valor).FirstOrDefault() ?? "";
        // Separators are comma, semicolon or space. Entries that are not "2" plus one digit are
        // dropped silently.
        var aceita = raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => p.Length == 2 && p[0] == '2' && char.IsAsciiDigit(p[1]))
            .ToHashSet();
        // An empty or entirely invalid setting gives null, not an empty set.
        return new PrefixosBalanca(aceita.Count == 0 ? null : aceita);
    }

    /// <summary>Tenta ler um código escaneado como etiqueta de balança. Devolve o campo CCCCC e o valor
    /// inteiro, SEM interpretar a unidade de peso/preço. Códigos de 13 dígitos que NÃO batem o dígito
    /// verificador ou não seguem o prefixo não são etiqueta de balança.</summary>
    public static bool TentarLer(string? texto, out string codigo, out int valor)
    {
        codigo = ""; valor = 0;
        var t = (texto ?? "").Trim();
        // Any leading 2 is accepted here. The configured prefixes are not checked.
        if (t.Length != 13 || t[0] != '2' || !t.All(char.IsAsciiDigit) || !DigitoValido(t)) return false;
        codigo = t.Substring(1, 5);
        valor = int.Parse(t.Substring(6, 6), System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Dígito verificador EAN-13: examina os 12 primeiros, pondera-os 1,3,1,3… da esquerda.</summary>
    public static bool DigitoValido(string ean13)
    {
        if (ean13.Length != 13 || !ean13.All(char.IsAsciiDigit)) return false;
        int soma = 0;
        // For example, 200123001500 gives a sum of 32 and a check digit of 8. The outer % 10 turns
        // a sum that is a multiple of ten into 0.
        for (int i = 0; i < 12; i++) soma += (ean13[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - soma % 10) % 10 == ean13[12] - '0';
    }

    /// <summary>Monta a etiqueta: prefixo fixo "2" + código do item (5 dígitos) + valor (6 dígitos) + dígito verificador.</summary>
    public static string Montar(string codigo5, int valor6)
    {
        // "123" becomes "00123", and only the first five characters of a longer code are kept. D6
        // turns 1500 into "001500".
        var s = "2" + codigo5.PadLeft(5, '0')[..5] + valor6.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        int soma = 0;
        for (int i = 0; i < 12; i++) soma += (s[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return s + ((10 - soma % 10) % 10);
    }
}
