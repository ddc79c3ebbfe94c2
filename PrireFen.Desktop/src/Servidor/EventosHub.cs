namespace PrireFen.Desktop.Servidor;

using System.Threading.Channels;
using Npgsql;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;

/// <summary>
/// Os eventos de tempo real do celular. Cada processo tem UMA conexão que escuta o canal do banco e
/// entrega o payload a cada assinante do canal do evento; o último assinante a sair desliga a conexão.
/// </summary>
public static class EventosHub
{
    /// <summary>O evento que manda os celulares recarregarem inteiro, enviado quando a escuta reconecta.</summary>
    public const string Recarregar = "{\"tipo\":\"recarregar\"}";

    private static readonly Lock Sinc = new();
    private static readonly List<Assinatura> Assinantes = [];
    private static TaskCompletionSource _pronto = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static CancellationTokenSource? _fim;

    /// <summary>
    /// Assina os eventos de um canal. O retorno é um descartável: ao descartar, o assinante sai do hub
    /// e a escuta do banco para, se for o último.
    /// </summary>
    public static IDisposable Assinar(string canal, Action<string?> aoReceber)
    {
        if (!Eventos.CanalValido(canal))
            throw new ArgumentException("Canal de eventos desconhecido: " + canal, nameof(canal));
        var assinatura = new Assinatura(canal, aoReceber);
        using (Sinc.EnterScope())
        {
            Assinantes.Add(assinatura);
            // Only the first subscriber, or the first one after the last has left, starts a
            // listening thread.
            if (_fim is null)
            {
                _fim = new CancellationTokenSource();
                var ct = _fim.Token;
                // A escuta roda numa thread própria e segue tentando até o banco responder.
                var pronto = _pronto;
                new Thread(() => Escutar(ct, pronto)) { IsBackground = true, Name = "eventos do banco" }.Start();
            }
        }
        return assinatura;
    }

    /// <summary>
    /// Espera, no máximo <paramref name="limite"/>, até a escuta de eventos conectar no banco pela
    /// primeira vez. O retorno diz se deu tempo: verdade, os eventos escritos contam daqui em diante;
    /// falso, a escuta segue tentando em segundo plano.
    /// </summary>
    internal static async Task<bool> ProntoAsync(TimeSpan limite, CancellationToken ct)
    {
        Task pronto;
        using (Sinc.EnterScope()) pronto = _pronto.Task;
        // A timeout returns false, but cancellation through ct still throws to the caller.
        try { await pronto.WaitAsync(limite, ct); return true; }
        catch (TimeoutException) { return false; }
    }

    /// <summary>Para a escuta: o próximo assinante abre outra.</summary>
    private static void Parar()
    {
        _fim?.Cancel();
        _fim = null;
        // A fresh source makes ProntoAsync wait for the next listener, not report the stopped one
        // as ready.
        _pronto = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static void Escutar(CancellationToken ct, TaskCompletionSource pronto)
    {
        int falhas = 0;
        int conexoes = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Pooling is off so the connection holding LISTEN is never handed back to a pool.
                // KeepAlive (15 s) makes a dropped link surface as an error and triggers a
                // reconnect.
                var cs = new NpgsqlConnectionStringBuilder(Banco.ConnectionStringEfetiva)
                {
                    Pooling = false,
                    KeepAlive = 15,
                };
                using var conexao = new NpgsqlConnection(cs.ConnectionString);
                conexao.Open();
                conexao.Notification += (_, e) =>
                {
                    if (ct.IsCancellationRequested) return;
                    var evento = Eventos.Ler(e.Payload);
                    if (evento is not null) Entregar(evento.Value.Item1, evento.Value.Item2);
                };
                using (var cmd = new NpgsqlCommand("LISTEN obveria_eventos", conexao))
                    cmd.ExecuteNonQuery();
                falhas = 0;
                pronto.TrySetResult();
                // The first connection sends nothing. After each reconnect, every subscriber on
                // every channel is told to reload, since events raised during the outage were
                // lost.
                if (conexoes++ > 0) Entregar(null, Recarregar);
                while (!ct.IsCancellationRequested)
                    conexao.Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
                // Backoff grows by 500 ms per consecutive failure, for example 500, 1000, 1500,
                // and caps at 10 s from the 20th failure. Cancelling wakes the wait at once.
                ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(10_000, 500 * ++falhas)));
            }
        }
    }

    private static void Entregar(string? canal, string? dados)
    {
        List<Assinatura> alvos;
        using (Sinc.EnterScope())
            alvos = Assinantes.Where(a => canal is null || a.Canal == canal).ToList();
        foreach (var a in alvos) a.Entregar(dados);
    }

    /// <summary>Assinatura devolvida a quem chamou <see cref="Assinar"/>.</summary>
    private sealed class Assinatura(string canal, Action<string?> aoReceber) : IDisposable
    {
        public string Canal { get; } = canal;
        /// <summary>
        /// A throwing subscriber is ignored so the others still receive the event.
        /// </summary>
        public void Entregar(string? dados) { try { aoReceber(dados); } catch { } }

        public void Dispose()
        {
            using (Sinc.EnterScope())
            {
                Assinantes.Remove(this);
                if (Assinantes.Count == 0) Parar();   // o último a sair desliga a conexão
            }
        }
    }
}
