using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Erro de BANCO, separado do erro de REGRA: sem isso, qualquer pane de conexão saía na tela como se fosse culpa do usuário e o operador cadastrava de novo.</summary>
public static class FalhaBanco
{
    /// <summary>
    /// SemConexao treats SQLSTATE class 08 and 57P01–57P03 (server shutting down or refusing
    /// connections) as connection loss, never as a rule error.
    /// </summary>
    public const string MensagemSemConexao = "Sem conexão com o servidor de banco de dados.";

    /// <summary>
    /// Also descends into every inner exception of an AggregateException, so a wrapped Postgres
    /// error is still found.
    /// </summary>
    private static IEnumerable<Exception> Cadeia(Exception? ex)
    {
        while (ex is not null)
        {
            yield return ex;
            if (ex is AggregateException ag) foreach (var inner in ag.InnerExceptions) foreach (var e in Cadeia(inner)) yield return e;
            ex = ex.InnerException;
        }
    }

    /// <summary>Falha de pane/timeout/conexão.</summary>
    public static bool SemConexao(Exception ex) => Cadeia(ex).Any(e => e switch
    {
        PostgresException pg => pg.SqlState.StartsWith("08", StringComparison.Ordinal)
            || pg.SqlState is "57P01" or "57P02" or "57P03",
        NpgsqlException npg => npg.IsTransient || npg.InnerException is System.Net.Sockets.SocketException or TimeoutException or IOException,
        System.Net.Sockets.SocketException or TimeoutException => true,
        _ => false,
    });

    /// <summary>Mensagem do trigger de integridade (SQLSTATE WC001/WC002), ou <c>null</c> se a falha não veio dele.</summary>
    public static string? MensagemDaTrava(Exception ex) =>
        Cadeia(ex).OfType<PostgresException>().FirstOrDefault(pg => pg.SqlState is "WC001" or "WC002")?.MessageText;

    /// <summary>
    /// 40P01 is a deadlock and 40001 a serialization failure. Both abort the losing transaction.
    /// </summary>
    public static bool Concorrencia(Exception ex) =>
        Cadeia(ex).OfType<PostgresException>().Any(pg => pg.SqlState is "40P01" or "40001");

    internal static long Repeticoes => Interlocked.Read(ref _repeticoes);

    private static long _repeticoes;

    /// <summary>Roda a operação inteira de novo quando dois computadores se atropelam.
    /// O Postgres aborta a transação do que perde, então repetir SEM refazer leituras é inútil: por isso isto envolve
    /// o bloco todo. Na terceira falha, o que perdeu recebe a explicação certa em vez de CÓDIGO técnico na tela.</summary>
    internal static T RepetirSeConcorrente<T>(Func<T> operacao)
    {
        for (var tentativa = 1; ; tentativa++)
        {
            // The operation must open its own transaction and redo its reads on every call.
            try { return operacao(); }
            catch (Exception ex) when (Concorrencia(ex))
            {
                Interlocked.Increment(ref _repeticoes);
                if (tentativa >= 3)
                    throw new RegraNegocioException("Outro computador estava alterando os mesmos produtos ou o mesmo cliente ao mesmo tempo. Nada foi gravado: tente novamente.");
                // The wait is 40–159 ms after the first failure and 80–318 ms after the second.
                // There are three attempts in all.
                Thread.Sleep(Random.Shared.Next(40, 160) * tentativa);
            }
        }
    }
}
