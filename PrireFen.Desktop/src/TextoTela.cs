using System;

namespace PrireFen.Desktop;

/// <summary>
/// Texto que fica na tela: troca o hífen comum por um hífen-sem-quebra para a palavra não se partir.
/// O texto guardado continua a aceitar o que se digitar.
/// </summary>
public static class TextoTela
{
    /// <summary>
    /// Null becomes an empty string. Only the displayed text changes; stored values keep the
    /// ordinary hyphen.
    /// </summary>
    public static string SemQuebra(string? nome)
        => (nome ?? string.Empty).Replace('-', '‑');
}
