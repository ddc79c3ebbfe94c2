namespace PrireFen.Desktop.Servidor;

using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Npgsql;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

/// <summary>
/// O que as rotas do celular fazem com uma exceção: regra de negócio volta com a própria mensagem;
/// defeito nosso fica gravado com um código que o celular escreve na tela.
/// </summary>
internal static class RegistroErros
{
    private const int DiasGuardados = 14;
    private const long TamanhoMaximo = 10 * 1024 * 1024;

    /// <summary>Registra as que escaparem de qualquer rota; as validadas continuam pelo caminho comum.</summary>
    public static async Task Passar(HttpContext ctx, Func<Task> proximo)
    {
        try { await proximo(); }
        catch (Exception ex)
        {
            var resposta = Resposta(ctx, null, ex);
            // Exceptions no route handled get the same treatment as handled ones, but with no
            // user.
            await resposta.ExecuteAsync(ctx);
        }
    }

    /// <summary>O que o cliente recebe do que deu errado em uma rota, conforme o peso da falha.</summary>
    public static IResult Resposta(HttpContext ctx, Usuario? u, Exception ex)
    {
        // Business rule and database update errors go back with their own message and are not
        // logged.
        if (ex is RegraNegocioException or AtualizacaoBancoException)
            return Rotas.Erro(ex.Message, 400);
        if (ex is BadHttpRequestException pedido)
            return Rotas.Erro(MensagemPedido(pedido.StatusCode), pedido.StatusCode);
        if (FalhaBanco.MensagemDaTrava(ex) is { } pedir)
            return Rotas.Erro(pedir, 503);
        // Logging happens before choosing 503 or 500, so lost connections also get a file entry.
        var codigo = Registrar(ctx, u, ex);
        return FalhaBanco.SemConexao(ex)
            ? Rotas.Erro("Sem conexão com o servidor de banco de dados.", 503)
            : Rotas.Erro("Erro interno no servidor. Código " + codigo + ".", 500);
    }

    /// <summary>
    /// O que está errado na requisição mesmo: é avisado, não é gravado como defeito. Corpos maiores
    /// que o limite viram uma mensagem curta.
    /// </summary>
    private static string MensagemPedido(int status) => status switch
    {
        StatusCodes.Status413PayloadTooLarge => "O envio é grande demais. Use uma foto menor.",
        _ => "Pedido inválido.",
    };

    private static readonly Lock Sinc = new();
    private static readonly ConcurrentDictionary<string, DateTime> UltimaAuditoria = new();
    private static DateTime _limpoEm = DateTime.MinValue;

    private static string Registrar(HttpContext ctx, Usuario? u, Exception ex)
    {
        // The code is the first 6 hex characters of a new GUID, uppercased. It is short enough to
        // read aloud, but not guaranteed unique.
        var codigo = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var rota = $"{ctx.Request.Method} {ctx.Request.Path}";
        var raiz = ex.GetBaseException();
        Gravar($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{codigo}] {rota} usuario={u?.Id.ToString() ?? "-"} " +
               $"versao={Banco.VersaoCliente}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        // A mesma rota batendo na mesma falha a cada poucos segundos encheria a auditoria: a cada
        // minuto, no máximo um registro por rota e tipo de exceção. O texto completo fica no arquivo.
        var chave = rota + "|" + raiz.GetType().Name;
        var agora = DateTime.UtcNow;
        if (UltimaAuditoria.TryGetValue(chave, out var ultima) && agora - ultima < TimeSpan.FromMinutes(1))
            return codigo;
        // Past 500 keys the whole map is cleared to bound memory. Each route and exception type
        // then gets audited once again.
        if (UltimaAuditoria.Count > 500) UltimaAuditoria.Clear();
        UltimaAuditoria[chave] = agora;
        // Sem conexão com o banco, a auditoria não tem como gravar; o arquivo acima basta.
        if (!FalhaBanco.SemConexao(ex))
            Auditoria.Registrar(u?.Id, "Erro no acesso pelo celular", $"Código {codigo} · {rota} · {raiz.GetType().Name}: {raiz.Message}", "Mobile");
        return codigo;
    }

    /// <summary>As pastas onde dá para escrever: a da configuração do computador e, se diferente, a do usuário.</summary>
    internal static IEnumerable<string> Pastas() =>
        new[] { Banco.ArquivoConfig, Banco.ArquivoConfigUsuario }
            .Select(a => Path.Combine(Path.GetDirectoryName(a)!, "logs"))
            .Distinct();

    /// <summary>O primeiro lugar que aceita grava; sem espaço ou sem permissão, o próximo.</summary>
    private static void Gravar(string texto)
    {
        using (Sinc.EnterScope())
        {
            foreach (var pasta in Pastas())
            {
                try
                {
                    Directory.CreateDirectory(pasta);
                    var arquivo = new FileInfo(Path.Combine(pasta, $"apps-{DateTime.Now:yyyyMMdd}.log"));
                    // The limit is 10,485,760 bytes. Once today's file passes it, the entry is
                    // dropped and later folders are not tried.
                    if (arquivo.Exists && arquivo.Length > TamanhoMaximo) return;   // um dia estragado não enche o disco
                    File.AppendAllText(arquivo.FullName, texto, System.Text.Encoding.UTF8);
                    // Cleanup only runs after a successful write, and only in that folder.
                    Limpar(pasta);
                    return;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static void Limpar(string pasta)
    {
        // There is one timestamp for the whole process, so at most one cleanup every 6 hours
        // across all folders. It is read under Sinc held by Gravar.
        if (DateTime.UtcNow - _limpoEm < TimeSpan.FromHours(6)) return;
        _limpoEm = DateTime.UtcNow;
        foreach (var arquivo in new DirectoryInfo(pasta).GetFiles("apps-*.log")
            .Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-DiasGuardados)))
        {
            try { arquivo.Delete(); } catch (IOException) { }       // em uso: fica para a próxima vez
        }
    }
}
