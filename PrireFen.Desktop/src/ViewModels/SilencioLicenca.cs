/*
 * Stores, for each user, license situation and installation, a date until which the license notice
 * stays silent. Vale checks that date, and Adiar pushes it forward and rewrites a key=date file
 * that is read once, lazily. Every call runs under Trava, and Zerar clears everything and forces a
 * reread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

internal static class SilencioLicenca
{
    private static readonly object Trava = new();

    /// <summary>
    /// This is null when App.SomenteRecursos is set, so silences then last only in memory.
    /// </summary>
    static string? Arquivo =>
        App.SomenteRecursos
            ? null
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                PrireFen.Dominio.Edicao.Atual.PastaUsuario, "licenca-aviso.txt");
    static readonly Dictionary<string, DateOnly> Memoria = new();
    static bool _lido;
    internal static Func<DateOnly> Hoje { get; set; } = () => DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// If the user, the state word or the installation code changes, the key changes too, so any
    /// earlier silence no longer matches.
    /// </summary>
    static string Chave(int usuarioId, SituacaoLicenca s) =>
        $"{usuarioId}|{(s.Bloqueada ? "bloqueada" : s.BloqueioPendente ? "pendente" : s.Estado.ToString().ToLowerInvariant())}|{s.CodigoInstalacao}";
    static void Carregar()
    {
        // The flag is set before reading, so a missing or broken file is not retried until Zerar
        // runs.
        if (_lido) return; _lido = true;
        try
        {
            if (Arquivo is null || !File.Exists(Arquivo)) return;
            // Only the last 200 lines are read, malformed dates are skipped, and a later duplicate
            // key overwrites an earlier one.
            foreach (var l in File.ReadAllLines(Arquivo).TakeLast(200))
            {
                var i = l.LastIndexOf('=');
                if (i > 0 && DateOnly.TryParseExact(l[(i + 1)..], "yyyy-MM-dd", out var d)) Memoria[l[..i]] = d;
            }
        }
        catch { }
    }
    public static bool Vale(int usuarioId, SituacaoLicenca s)
    { lock (Trava) { Carregar(); return Memoria.TryGetValue(Chave(usuarioId, s), out var ate) && Hoje() < ate; } }
    public static void Adiar(int usuarioId, SituacaoLicenca s)
    {
        lock (Trava)
        {
            Carregar(); var hoje = Hoje();
            // Entries whose date has passed are dropped first, which keeps the file from growing.
            foreach (var k in Memoria.Where(m => m.Value <= hoje).Select(m => m.Key).ToList()) Memoria.Remove(k);
            Memoria[Chave(usuarioId, s)] = hoje.AddDays(LicencaTextos.DiasDeSilencio(s));
            try
            {
                if (Arquivo is null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
                File.WriteAllLines(Arquivo, Memoria.Select(m => $"{m.Key}={m.Value:yyyy-MM-dd}"));
            }
            catch { }
        }
    }
    internal static void Zerar() { lock (Trava) { Memoria.Clear(); _lido = false; } }
}
