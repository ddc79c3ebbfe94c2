using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Executa uma leitura pesada, sem gravar nada, com um tempo máximo próprio (statement_timeout valendo só para a transação).
/// </summary>
public static class LeituraLimitada
{
    /// <summary>Dez segundos, para as consultas do painel.</summary>
    public const int PainelSegundos = 10;

    /// <summary>Dois minutos, para os relatórios.</summary>
    public const int RelatorioSegundos = 120;

    /// <summary>Vinte segundos, para as consultas do assistente.</summary>
    public const int AssistenteSegundos = 20;

    /// <summary>Devolve o resultado da leitura, ou lança a RegraNegocioException do ponto em que ela cruzou o tempo máximo.</summary>
    public static T Executar<T>(int segundos, Func<AppDbContext, T> ler)
    {
        using var db = Banco.Criar();
        // The server limit is meant to fire first, raising 57014. For example, 10 s on the server
        // gives 25 s on the client.
        db.Database.SetCommandTimeout(segundos + 15); // folga do cliente sobre o statement_timeout do servidor

        // Transação somente leitura; o tempo máximo e o jit valem só dentro dela.
        var timeout = (segundos * 1000).ToString(CultureInfo.InvariantCulture);
        using var tx = db.Database.BeginTransaction(IsolationLevel.RepeatableRead);
        // With set_config's third argument true, the timeout is local to the transaction. The
        // value is in milliseconds, so 120 s becomes "120000".
        db.Database.ExecuteSql($"SET TRANSACTION READ ONLY; SET LOCAL jit = off; SELECT set_config('statement_timeout', {timeout}, true)");

        try
        {
            // If reading throws, the transaction is disposed without a commit and rolls back.
            var resultado = ler(db);
            tx.Commit();
            return resultado;
        }
        catch (Exception ex) when (TempoEsgotado(ex))
        {
            throw new RegraNegocioException($"A consulta passou do tempo máximo ({segundos} s) e foi interrompida para não atrasar os caixas. "
                + "Tente um período menor ou em outro horário.");
        }
    }

    /// <summary>statement_timeout do Postgres (SQLSTATE 57014), no próprio erro ou em outro da cadeia — EF e Npgsql o encaixotam conforme a camada que vê o erro.</summary>
    public static bool TempoEsgotado(Exception ex)
    {
        // Walks the whole inner-exception chain, so a 57014 nested at any depth counts.
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is PostgresException { SqlState: "57014" }) return true;
        return false;
    }
}
