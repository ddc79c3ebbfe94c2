// Automação comercial: protocolo da balança (quadro STX .. ETX ou linha
// terminada em CR/LF) e interpretação do peso lido.
namespace PrireFen.Dados.Servicos;

/// <summary>
/// Protocolo da balança: a resposta vem como STX + dados + ETX ou como texto
/// terminado em CR/LF, e os dados transportam o peso, como "ST,NT,+    12.34kg"
/// ou só dígitos com casas decimais implícitas. A leitura é só de polling:
/// busca do último quadro completo, decodificação de peso e de indeterminações.
/// </summary>
public static class ProtocoloBalanca
{
    private const byte Stx = 2, Etx = 3, Cr = 13, Lf = 10;

    /// <summary>
    /// Indica se o buffer carrega um quadro completo: STX..ETX ou uma linha
    /// terminada em CR/LF (com <paramref name="inicioConfiavel"/>, o começo do
    /// buffer conta como começo de linha).
    /// </summary>
    public static bool QuadroCompleto(IReadOnlyList<byte> buf, bool inicioConfiavel = true)
    {
        int inicio = -1;
        // Without a trusted start the buffer may begin mid-line, so text before the first CR or LF
        // does not count as a line.
        var anteriorSeparador = inicioConfiavel;
        var anteriorVisivel = false;
        for (int i = 0; i < buf.Count; i++)
        {
            var b = buf[i];
            // A later STX restarts the frame. Once inside a frame, only an ETX completes it, and
            // line endings are ignored.
            if (b == Stx) { inicio = i; continue; }
            if (inicio >= 0)
            {
                if (b == Etx) return true;
                continue;
            }
            if (b == Lf || b == Cr)
            {
                // fim de linha: uma linha visível entre dois separadores
                // já é um quadro completo
                if (anteriorVisivel && anteriorSeparador) return true;
                anteriorSeparador = true;
                anteriorVisivel = false;
            }
            else if (b >= 32) anteriorVisivel = true;
        }
        return false;
    }

    /// <summary>Interpreta a resposta crua da balança em peso (kg).</summary>
    public static LeituraPeso Interpretar(byte[] resposta, int casasDecimais = 3, bool inicioConfiavel = true)
    {
        if (resposta is null || resposta.Length == 0)
            return new(SituacaoPeso.Invalido, null,
                "A balança não respondeu. Confira o cabo, a porta COM e a velocidade (baud).");

        // The last closed STX..ETX frame wins. Only when there is none does the last complete text
        // line count.
        var quadro = UltimoQuadro(resposta, inicioConfiavel);
        if (quadro is null)
            return new(SituacaoPeso.Invalido, null,
                "Resposta incompleta da balança: " + Carga.Exibir(resposta, 60));

        var txt = quadro.Trim().ToUpperInvariant();
        if (txt.Length == 0)
            return new(SituacaoPeso.Invalido, null, "A balança respondeu um quadro vazio.");

        // Checked in the order I, N, S, so the first letter found decides the state.
        if (!txt.Any(char.IsAsciiDigit))
        {
            // sem dígitos, o que vier é uma indeterminação: as letras de
            // status dizem qual
            if (txt.Contains('I')) return new(SituacaoPeso.Instavel, null, "Peso instável — aguarde o prato parar.");
            if (txt.Contains('N')) return new(SituacaoPeso.Negativo, null, "Peso negativo — retire o peso e zere a balança.");
            if (txt.Contains('S')) return new(SituacaoPeso.Sobrecarga, null, "Sobrecarga — o peso passou do limite da balança.");
            return new(SituacaoPeso.Invalido, null, "Resposta não reconhecida: " + Carga.Exibir(resposta, 60));
        }

        // uma letra solta antes da vírgula: o começo do status se perdeu
        if (System.Text.RegularExpressions.Regex.IsMatch(txt, @"^[A-Z]\s*,"))
            return new(SituacaoPeso.Invalido, null,
                "Quadro da balança cortado (sem a indicação de peso estável): " + Carga.Exibir(resposta, 60));

        if (txt.StartsWith("US") || txt.Contains(",US"))
            return new(SituacaoPeso.Instavel, null, "Peso instável — aguarde o prato parar.");
        if (txt.StartsWith("OL") || txt.Contains(",OL"))
            return new(SituacaoPeso.Sobrecarga, null, "Sobrecarga — o peso passou do limite da balança.");

        // Takes the first number and its optional sign. For example, "ST,NT,+    12.34KG" gives
        // "+" and "12.34".
        var m = System.Text.RegularExpressions.Regex.Match(txt, @"([-+]?)\s*(\d+(?:[.,]\d+)?)");
        if (!m.Success)
            return new(SituacaoPeso.Invalido, null, "Resposta não reconhecida: " + Carga.Exibir(resposta, 60));

        var numero = m.Groups[2].Value.Replace(',', '.');
        decimal valor;
        if (numero.Contains('.'))
        {
            // com ponto decimal o número já vem em kg (ou em g)
            valor = decimal.Parse(numero, System.Globalization.CultureInfo.InvariantCulture);
            // Only a unit starting with G divides, since "KG" starts with K. For example, "500.0G"
            // gives 0.5.
            if (txt[(m.Index + m.Length)..].Trim().StartsWith('G'))
                valor /= 1000m;
        }
        else
        {
            // sem ponto decimal: casas decimais implícitas, salvo unidade explícita
            var inteiro = decimal.Parse(numero, System.Globalization.CultureInfo.InvariantCulture);
            var depois = txt[(m.Index + m.Length)..].Trim();
            // For example, "01234" with 3 places gives 1.234, while "1234KG" stays 1234.
            valor = depois.StartsWith("KG") ? inteiro
                : depois.StartsWith('G') ? inteiro / 1000m
                : inteiro / Pot10(casasDecimais);
        }

        // A minus sign on a zero value, as in "-0.000", gives a stable zero, not a negative.
        if (m.Groups[1].Value == "-" && valor != 0m)
            return new(SituacaoPeso.Negativo, null, "Peso negativo — retire o peso e zere a balança.");

        // decimal.Round rounds a midpoint to even at 3 places. The text uses a comma, as in "1,234
        // kg".
        valor = decimal.Round(valor, 3);
        return new(SituacaoPeso.Estavel, valor,
            valor.ToString("0.000", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " kg");
    }

    private static decimal Pot10(int n)
    {
        decimal f = 1;
        // The place count is clamped to 0..6. A negative count divides by 1, and 8 divides by
        // 10^6.
        for (int i = 0; i < Math.Clamp(n, 0, 6); i++) f *= 10;
        return f;
    }

    private static string? UltimoQuadro(byte[] b, bool inicioConfiavel)
    {
        // STX..ETX
        string? stxetx = null;
        int inicio = -1;
        // Keeps the last closed frame. An STX with no ETX is replaced by the next STX.
        for (int i = 0; i < b.Length; i++)
            if (b[i] == Stx) inicio = i;
            else if (b[i] == Etx && inicio >= 0)
            {
                stxetx = System.Text.Encoding.Latin1.GetString(b, inicio + 1, i - inicio - 1);
                inicio = -1;
            }
        if (stxetx is not null) return stxetx;

        // ETX also splits, so text around an unclosed frame can still give a line.
        var textos = System.Text.Encoding.Latin1.GetString(b)
            .Split(['\r', '\n', (char)Etx]);
        // o último trecho do receptor nunca está completo
        for (int i = textos.Length - 2; i >= (inicioConfiavel ? 0 : 1); i--)
        {
            // Drops control bytes such as STX. Whitespace-only pieces, like the empty one between
            // CR and LF, are then skipped.
            var sujo = new string(textos[i].Where(c => c >= 32).ToArray());
            if (sujo.Trim().Length > 0) return sujo;
        }
        return null;
    }
}
