using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Situação de uma tarefa periódica, como a última execução a deixou.</summary>
public sealed record SituacaoTarefa(string Nome, string? Terminal, DateTime? UltimoSucesso, string? Erro);

/// <summary>
/// Roda em segundo plano as tarefas periódicas prontas (<see cref="ITarefaPeriodica"/>), cada uma
/// no seu intervalo. Vários computadores podem rodar o agendador: a trava do banco e a última
/// execução gravada em <c>tarefas_execucao</c> fazem cada tarefa rodar uma vez por intervalo na loja.
/// </summary>
public static class Agendador
{
    /// <summary>De quanto em quanto tempo o laço confere as tarefas.</summary>
    private static readonly TimeSpan Passo = TimeSpan.FromSeconds(30);

    private static int _iniciado;

    /// <summary>As tarefas declaradas neste assembly, uma instância de cada.</summary>
    public static IReadOnlyList<ITarefaPeriodica> Tarefas { get; } = typeof(ITarefaPeriodica).Assembly.GetTypes()
        .Where(t => t is { IsClass: true, IsAbstract: false } && typeof(ITarefaPeriodica).IsAssignableFrom(t)
                    && t.GetConstructor(Type.EmptyTypes) is not null)
        .Select(t => (ITarefaPeriodica)Activator.CreateInstance(t)!)
        .OrderBy(t => t.Nome)
        .ToList();

    /// <summary>Liga o laço das tarefas (uma vez por processo); para quando o token é cancelado.</summary>
    public static void Iniciar(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _iniciado, 1) == 1) return;
        _ = Task.Run(() => LacoAsync(ct));
    }

    private static async Task LacoAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            foreach (var tarefa in Tarefas)
            {
                if (ct.IsCancellationRequested) break;
                // Tarefa ainda não pronta não roda.
                if (!tarefa.Pronta) continue;
                // Banco em manutenção ou mais novo que o programa: espera a próxima volta.
                if (VigiaBanco.Estado != EstadoBanco.Normal) break;
                Rodar(tarefa, ct);
            }
            try { await Task.Delay(Passo, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Uma execução: só com a trava da tarefa e só se o último sucesso (de qualquer computador) já
    /// tem um intervalo. Sucesso e erro ficam na linha da tarefa; nada escapa do laço.
    /// </summary>
    internal static void Rodar(ITarefaPeriodica tarefa, CancellationToken ct)
    {
        try
        {
            using var db = Banco.Criar();
            using var tx = db.Database.BeginTransaction();
            // Trava da transação: outro computador rodando a mesma tarefa faz esta volta pular.
            var chave = "tarefa:" + tarefa.Nome;
            if (!db.Database.SqlQuery<bool>($"SELECT pg_try_advisory_xact_lock(hashtext({chave})) AS \"Value\"").Single())
                return;

            var agora = db.Database.SqlQuery<DateTime>($"SELECT now() AS \"Value\"").Single();
            var linha = db.TarefasExecucao.FirstOrDefault(t => t.Nome == tarefa.Nome);
            if (linha?.UltimoSucesso is { } ultimo && agora - ultimo < tarefa.Intervalo)
                return;

            tarefa.Executar(db, ct);

            if (linha is null)
            {
                linha = new TarefaExecucao { Nome = tarefa.Nome };
                db.TarefasExecucao.Add(linha);
            }
            linha.Terminal = Limitar(Banco.Terminal, 60);
            linha.Erro = null;
            linha.UltimoSucesso = agora;
            db.SaveChanges();
            tx.Commit();
        }
        catch (Exception ex)
        {
            // O que a tarefa gravou volta atrás com a transação; o erro fica numa gravação à parte.
            AnotarErro(tarefa.Nome, ex.GetBaseException().Message);
        }
    }

    private static void AnotarErro(string nome, string mensagem)
    {
        try
        {
            using var db = Banco.Criar();
            var linha = db.TarefasExecucao.FirstOrDefault(t => t.Nome == nome);
            if (linha is null)
            {
                linha = new TarefaExecucao { Nome = nome };
                db.TarefasExecucao.Add(linha);
            }
            linha.Terminal = Limitar(Banco.Terminal, 60);
            linha.Erro = Limitar(mensagem, 1000);
            db.SaveChanges();
        }
        catch
        {
            // sem banco não há onde anotar: a próxima volta tenta de novo
        }
    }

    /// <summary>As tarefas que já rodaram na loja, pela linha que cada uma deixou.</summary>
    public static List<SituacaoTarefa> Situacao()
    {
        using var db = Banco.Criar();
        return db.TarefasExecucao.AsNoTracking().OrderBy(t => t.Nome).ToList()
            .Select(t => new SituacaoTarefa(t.Nome, t.Terminal, t.UltimoSucesso, t.Erro))
            .ToList();
    }

    private static string Limitar(string s, int max) => s.Length <= max ? s : s[..max];
}
