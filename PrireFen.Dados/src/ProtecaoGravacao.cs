using Microsoft.EntityFrameworkCore.Diagnostics;

namespace PrireFen.Dados;

/// Não deixa nenhuma gravação sair de um contexto comum enquanto o banco está
/// em manutenção ou enquanto o programa está abaixo da versão mínima.
internal sealed class ProtecaoGravacao : SaveChangesInterceptor
{
    /// <summary>
    /// Stateless, so one instance serves every context.
    /// </summary>
    internal static readonly ProtecaoGravacao Unica = new();

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Other context types save without the check.
        if (eventData.Context is AppDbContext db)
            VigiaBanco.ExigirGravacao(db);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        // The check and its version query run synchronously even on the async path.
        if (eventData.Context is AppDbContext db)
            VigiaBanco.ExigirGravacao(db);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }
}
