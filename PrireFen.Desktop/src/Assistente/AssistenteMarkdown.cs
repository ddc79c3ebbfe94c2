using System.Text.RegularExpressions;

namespace PrireFen.Desktop.Assistente;

/// <summary>O markdown das respostas do assistente (negrito, títulos, listas, código, links).</summary>
public static partial class AssistenteMarkdown
{
    /// <summary>
    /// A resposta como texto puro, para copiar: tira as marcas de negrito/itálico, os # dos títulos, as
    /// cercas e crases de código, as linhas de tabela de separação e mantém o texto dos links.
    /// </summary>
    public static string TextoPuro(string? markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return "";
        var linhas = new List<string>();
        foreach (var bruta in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var l = bruta;
            // Cerca de bloco de código e linha separadora de tabela somem.
            if (l.TrimStart().StartsWith("```") || Separador().IsMatch(l)) continue;
            l = Titulo().Replace(l, "");
            l = Lista().Replace(l, "$1• ");
            l = Link().Replace(l, "$1 ($2)");
            l = Negrito().Replace(l, "$2");
            l = Italico().Replace(l, "$1");
            l = l.Replace("`", "");
            // Tabela: as células separadas por tabulação.
            if (l.TrimStart().StartsWith('|'))
                l = string.Join("\t", l.Trim().Trim('|').Split('|').Select(c => c.Trim()));
            linhas.Add(l.TrimEnd());
        }
        return string.Join(Environment.NewLine, linhas).Trim();
    }

    [GeneratedRegex(@"^\s{0,3}#{1,6}\s+")]
    private static partial Regex Titulo();

    [GeneratedRegex(@"^(\s*)[-*+]\s+")]
    private static partial Regex Lista();

    [GeneratedRegex(@"\[([^\]]+)\]\(([^)\s]+)\)")]
    private static partial Regex Link();

    [GeneratedRegex(@"(\*\*|__)(.+?)\1")]
    private static partial Regex Negrito();

    [GeneratedRegex(@"(?<![\*\w])\*(?!\s)(.+?)(?<!\s)\*(?![\*\w])")]
    private static partial Regex Italico();

    [GeneratedRegex(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?\s*$")]
    private static partial Regex Separador();
}
