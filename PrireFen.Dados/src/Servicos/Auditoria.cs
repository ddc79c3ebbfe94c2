using System.Globalization;
using PrireFen.Dominio;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace PrireFen.Dados.Servicos;

/// <summary>Trilha de auditoria: quem fez o quê, quando e em qual terminal.</summary>
public static class Auditoria
{
    /// <summary>
    /// Registra um evento usando o MESMO contexto da operação. O log vai na MESMA transação
    /// do que está sendo alterado — quem chama faz o SaveChanges — senão uma falha pode
    /// gravar a operação sem o rastro, ou o rastro de uma operação que não aconteceu.
    /// </summary>
    public static void Registrar(AppDbContext db, int? usuarioId, string acao, string? detalhes = null, string origem = "Desktop")
    {
        // Stays null when there is no user id or no matching user, and the entry is still written.
        string? nome = null;
        if (usuarioId is int id)
        {
            // The local cache is checked first so that a user added or renamed in this same
            // unsaved context is found. Otherwise the database is read without tracking, which
            // keeps a second Usuario from attaching to the caller's context.
            nome = db.Usuarios.Local.FirstOrDefault(u => u.Id == id)?.Nome
                ?? db.Usuarios.AsNoTracking().Where(u => u.Id == id).Select(u => u.Nome).FirstOrDefault();
        }

        // This only adds the entry. It is saved by the caller's SaveChanges together with the
        // operation. Details are cut to their first 2000 characters.
        db.Logs.Add(new LogAuditoria
        {
            UsuarioId = usuarioId,
            UsuarioNome = nome,
            Acao = acao,
            Origem = origem,
            Terminal = Banco.Terminal,
            Detalhes = detalhes is { Length: > 2000 } ? detalhes[..2000] : detalhes
        });
    }

    /// <summary>Registra num contexto PRÓPRIO e já grava — para eventos ISOLADOS (login,
    /// caixa). NÃO use em operações atômicas: aí o rastro ficaria numa transação à parte
    /// e poderia sobreviver a um estorno. Nesse caso, use <see cref="Registrar(AppDbContext, int?, string, string?, string)"/>.</summary>
    public static void Registrar(int? usuarioId, string acao, string? detalhes = null, string origem = "Desktop")
    {
        // Every failure is swallowed, including opening the context and saving, so the event can
        // be lost without notice.
        try
        {
            using var db = Banco.Criar();
            Registrar(db, usuarioId, acao, detalhes, origem);
            db.SaveChanges();
        }
        catch
        {
            // auditoria nunca derruba a operação principal
        }
    }

    /// <summary>Lista logs num período (no fuso local).</summary>
    public static List<LogAuditoria> Listar(DateTime de, DateTime ate, string? busca = null, int limite = 5000)
    {
        // The end bound is exclusive, so rows exactly at fim fall outside.
        var (ini, fim) = Periodo.EmUtc(de, ate);
        using var db = Banco.Criar();
        IQueryable<LogAuditoria> q = db.Logs.AsNoTracking().Where(l => l.CriadoEm >= ini && l.CriadoEm < fim);

        if (!string.IsNullOrWhiteSpace(busca))
        {
            // The term is wrapped in % to match a substring. Any % or _ the user types also acts
            // as a wildcard.
            var termo = $"%{busca.Trim()}%";
            // ILike matches case-insensitively. Null columns are compared as "", so they just fail
            // to match.
            q = q.Where(l => EF.Functions.ILike(l.Acao, termo)
                          || EF.Functions.ILike(l.Detalhes ?? "", termo)
                          || EF.Functions.ILike(l.UsuarioNome ?? "", termo));
        }

        // Returns the newest entries first, at most limite of them.
        return q.OrderByDescending(l => l.Id).Take(limite).ToList();
    }

    /// <summary>Anotação compacta de valores alterados: "Campo: antes → depois".</summary>
    public static string Mudancas(params (string Campo, object? De, object? Para)[] campos) =>
        string.Join("; ", campos.Where(c => !Equals(Norm(c.De), Norm(c.Para)))
                                .Select(c => $"{c.Campo}: {Fmt(c.De)} → {Fmt(c.Para)}"));

    // ""→null e decimal→4 casas: senão um formulário que vira "" em vez de null (ou
    // mostra 0,001 onde estava 0) gravaria uma auditoria de mudança que não houve.
    private static object? Norm(object? v) => v switch
    {
        decimal d => decimal.Round(d, 4),
        string { Length: 0 } => null,
        _ => v
    };

    /// <summary>
    /// Mudancas uses this for text. For example, ("Preço", 10m, 12.5m) becomes "Preço: 10,00 →
    /// 12,50". Fields that are equal after Norm are left out, and an empty string comes back if
    /// nothing changed.
    /// </summary>
    private static string Fmt(object? v) => v switch
    {
        null => "(vazio)",
        decimal d => d.ToString("0.00##", CultureInfo.GetCultureInfo("pt-BR")),
        bool b => b ? "sim" : "não",
        _ => v.ToString() ?? ""
    };
}
