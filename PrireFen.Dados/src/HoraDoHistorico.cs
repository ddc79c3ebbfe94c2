using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PrireFen.Dominio;

namespace PrireFen.Dados;

/// <summary>
/// O histórico de preço é a única peça onde a HORA importa: as outras tabelas derivam
/// a data das suas, mas para o analista ver QUANDO o preço mudou, três alterações no
/// mesmo dia precisam de minuto e ordem. Os outros SaveChanges do programa não
/// leem relógio nenhum — só este. O horário vem do banco (clock_timestamp), a única
/// fonte de tempo comum a todos os PCs que gravam.
/// </summary>
internal sealed class HoraDoHistorico : SaveChangesInterceptor
{
    /// <summary>
    /// One shared instance goes into every context built by Opcoes. It keeps no state between
    /// saves.
    /// </summary>
    internal static readonly HoraDoHistorico Unica = new();

    private static List<HistoricoPreco> Novos(DbContextEventData e)
    {
        // Other context types pass through untouched.
        if (e.Context is not AppDbContext ctx) return [];
        // Sem desligar a detecção automática, o EF varreria todas as entidades rastreadas
        // a cada SaveChanges só para achar os históricos novos.
        var auto = ctx.ChangeTracker.AutoDetectChangesEnabled;
        ctx.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            // Only Added entries are stamped; a history row being updated keeps its CriadoEm.
            return ctx.ChangeTracker.Entries<HistoricoPreco>()
                .Where(x => x.State == EntityState.Added)
                .Select(x => x.Entity).ToList();
        }
        finally { ctx.ChangeTracker.AutoDetectChangesEnabled = auto; }
    }

    private static void Aplicar(List<HistoricoPreco> novos, DateTime agora)
    {
        // Every new entry of one save gets the same instant, so entries saved together share one
        // time.
        foreach (var h in novos) h.CriadoEm = DateTime.SpecifyKind(agora, DateTimeKind.Utc);
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        var novos = Novos(eventData);
        // The server is queried only when there are new entries, so other saves cost no extra
        // round trip.
        if (novos is { Count: > 0 })
        {
            // clock_timestamp() gives the actual current time even inside a long transaction,
            // where now() stays fixed at transaction start. EF Core's scalar SqlQuery needs the
            // column named "Value".
            Aplicar(novos, eventData.Context!.Database
                .SqlQuery<DateTime>($"SELECT clock_timestamp() AS \"Value\"").Single().ToUniversalTime());
        }
        return base.SavingChanges(eventData, result);
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        var novos = Novos(eventData);
        if (novos is { Count: > 0 })
        {
            // Same as the synchronous path, with cancellation passed to the clock query.
            Aplicar(novos, (await eventData.Context!.Database
                .SqlQuery<DateTime>($"SELECT clock_timestamp() AS \"Value\"").SingleAsync(cancellationToken)).ToUniversalTime());
        }
        return await base.SavingChangesAsync(eventData, result, cancellationToken);
    }
}
