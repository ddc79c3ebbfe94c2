/*
 * Six periodic tasks, each with a name, a run interval and Pronta set to false. Every Executar
 * ignores the context and the cancellation token and throws the error from
 * RecursoIndisponivel.Erro with a description of the task.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Tarefas periódicas do sistema, ainda indisponíveis nesta instalação.

public sealed class AplicarPrecosAgendadosTarefa : ITarefaPeriodica
{
    public string Nome => "aplicar_precos_agendados";

    /// <summary>
    /// Runs every minute, the shortest interval of the six.
    /// </summary>
    public TimeSpan Intervalo => TimeSpan.FromMinutes(1);

    /// <summary>
    /// Pronta is false in every task here, and Executar throws regardless.
    /// </summary>
    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Aplicar preços agendados");
}

public sealed class GerarRecorrenciasTarefa : ITarefaPeriodica
{
    public string Nome => "gerar_recorrencias";

    /// <summary>
    /// Runs hourly, the same span as the 60 minutes of ExpirarDocumentosTarefa.
    /// </summary>
    public TimeSpan Intervalo => TimeSpan.FromHours(1);

    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Gerar contas recorrentes");
}

public sealed class ExpirarDocumentosTarefa : ITarefaPeriodica
{
    public string Nome => "expirar_documentos";

    public TimeSpan Intervalo => TimeSpan.FromMinutes(60);

    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Vencer orçamentos e condicionais");
}

public sealed class ExpirarReservasTarefa : ITarefaPeriodica
{
    public string Nome => "expirar_reservas";

    /// <summary>
    /// Runs every five minutes, like the totem and alert tasks.
    /// </summary>
    public TimeSpan Intervalo => TimeSpan.FromMinutes(5);

    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Expirar reservas de estoque");
}

public sealed class ExpirarTotemTarefa : ITarefaPeriodica
{
    public string Nome => "expirar_totem";

    public TimeSpan Intervalo => TimeSpan.FromMinutes(5);

    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Expirar pedidos do totem");
}

public sealed class AlertasTarefa : ITarefaPeriodica
{
    public string Nome => "alertas";

    public TimeSpan Intervalo => TimeSpan.FromMinutes(5);

    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Alertas da loja");
}
