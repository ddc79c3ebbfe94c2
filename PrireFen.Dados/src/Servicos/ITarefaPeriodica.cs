namespace PrireFen.Dados.Servicos;

/// <summary>
/// Uma tarefa de manutenção do banco, executada em segundo plano pelo <see cref="TarefaPeriodicaDoBancoServico"/>.
/// Cada tarefa recebe o <see cref="AppDbContext"/> em que trabalha e tem o SEU intervalo.
/// </summary>
public interface ITarefaPeriodica
{
    string Nome { get; }
    TimeSpan Intervalo { get; }

    /// <summary>
    /// Default implementation: a task that does not override this always reports itself ready.
    /// </summary>
    bool Pronta => true;

    void Executar(AppDbContext db, CancellationToken ct);
}
