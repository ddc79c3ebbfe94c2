using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Identidade visual do autoatendimento: cada produto recebe um "retrato" colorido
/// com as iniciais, derivado do próprio nome (mesma cor em todas as telas e em
/// todos os dias).
/// </summary>
public static class TotemCores
{
    /// <summary>Paleta fixa (fundo, texto) — a combinação se sustenta no kiosk.</summary>
    private static readonly (string Fundo, string Texto)[] Paleta =
    {
        ("#16A34A", "#E8F7EE"), // verde
        ("#2563EB", "#EAF1FE"), // azul
        ("#D97706", "#FEF4E2"), // âmbar
        ("#E11D48", "#FDECEF"), // rosa
        ("#7C3AED", "#F2ECFE"), // violeta
        ("#0D9488", "#E3F6F4"), // teal
        ("#EA580C", "#FEEEE4"), // laranja
        ("#0284C7", "#E5F3FB"), // cian
        ("#65A30D", "#F0F7E4"), // lima
        ("#C026D3", "#FAEAFC"), // fúcsia
    };

    private static readonly Dictionary<string, SolidColorBrush> Cache = new();

    /// <summary>Fundo e texto do retrato do produto.</summary>
    public static (SolidColorBrush Fundo, SolidColorBrush Texto) Para(string chave)
    {
        // Hash estável (string.GetHashCode muda entre execuções em .NET Core).
        uint h = 2166136261;
        // 32-bit FNV-1a, with unchecked letting the multiply wrap. The same name always gives the
        // same colour, so h % 10 always selects the same pair.
        foreach (char c in chave) unchecked { h = (h ^ c) * 16777619; }
        var (fundo, texto) = Paleta[h % Paleta.Length];
        return (Pincel(fundo), Pincel(texto));
    }

    private static SolidColorBrush Pincel(string hex)
    {
        if (Cache.TryGetValue(hex, out var b)) return b;
        // Frozen brushes are read-only and can be shared. The cache holds at most one brush per
        // palette colour.
        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return Cache[hex] = b;
    }

    /// <summary>
    /// Iniciais do nome dos itens: "Pão de Queijo" → "PQ"; "Brownie" → "B".
    /// Avisos entre parênteses ("(aceita fichado)") e pontuação são ignorados.
    /// </summary>
    public static string Iniciais(string nome)
    {
        var palavras = nome.Split(new[] { ' ', '-', '/', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => char.IsLetterOrDigit(p[0]))
            .ToList();
        // A name that is empty or holds only punctuation gives "?".
        if (palavras.Count == 0) return "?";

        // Words that start with a digit are skipped, so "Coca 2 Litros" gives "CL".
        var iniciais = palavras.Where(p => char.IsLetter(p[0])).Take(2).Select(p => char.ToUpperInvariant(p[0])).ToList();
        // When every word starts with a digit, up to two characters of the first word are used,
        // not uppercased: "350" gives "35".
        if (iniciais.Count == 0) return palavras[0][..Math.Min(2, palavras[0].Length)];
        return new string(iniciais.ToArray());
    }
}
