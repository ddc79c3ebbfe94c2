/*
 * Declares four periodic tasks for the ITarefaPeriodica contract, each with a fixed name and a run
 * interval of one, five, fifteen or fifteen minutes. Every one reports Pronta as false. Its
 * Executar never uses the context or the token: it throws the exception built by
 * RecursoIndisponivel.Erro from a short description of the feature.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
 using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public sealed class LiberarAgendadosTarefa : ITarefaPeriodica
{
    public string Nome => "liberar_agendados";
    public TimeSpan Intervalo => TimeSpan.FromMinutes(1);
    public bool Pronta => false;

    /// <summary>
    /// Throws on every call, whatever context or token is passed.
    /// </summary>
    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Liberar pedidos agendados");
}
public sealed class OfertasEtiquetasTarefa : ITarefaPeriodica
{
    public string Nome => "ofertas_etiquetas";
    public TimeSpan Intervalo => TimeSpan.FromMinutes(5);
    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Etiquetas de início e fim de oferta");
}
public sealed class ResumoDiarioTarefa : ITarefaPeriodica
{
    public string Nome => "resumo_diario";
    public TimeSpan Intervalo => TimeSpan.FromMinutes(15);
    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Resumo diário de vendas");
}
public sealed class RupturasTarefa : ITarefaPeriodica
{
    public string Nome => "rupturas";
    public TimeSpan Intervalo => TimeSpan.FromMinutes(15);
    public bool Pronta => false;

    public void Executar(AppDbContext db, CancellationToken ct)
        => throw RecursoIndisponivel.Erro("Rupturas de estoque");
}
