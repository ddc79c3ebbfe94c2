using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Servidor;

/// <summary>
/// Servidor web embutido (ASP.NET Core minimal) que o app do celular usa para acessar o
/// PDV pela mesma rede Wi-Fi. Vive no processo do WPF.
/// </summary>
public static class ServidorMobile
{
    /// <summary>
    /// Non-null only while a server is running; Ativo and the early return in Iniciar both read it.
    /// </summary>
    private static WebApplication? _app;
    private static readonly ConcurrentDictionary<string, SessaoMobile> Sessoes = new();
    private static readonly TimeSpan DuracaoSessao = TimeSpan.FromHours(12);
    private const int MaxFalhasPorMinuto = 30;
    private static readonly LimiteTentativas FalhasOrigem = new(livres: 4, capacidade: 5000);
    private static readonly LimiteTentativas FalhasLogin = new(livres: 4, capacidade: 5000);
    private static readonly object TravaGlobal = new();
    private static DateTime _janelaGlobal = DateTime.MinValue;
    private static int _falhasGlobal;

    /// <summary>
    /// Read by Enderecos; it holds the port actually bound, including one chosen by the OS.
    /// </summary>
    public static bool Ativo => _app is not null;
    public static int Porta { get; private set; }
    public static string? UltimoErro { get; private set; }

    /// <summary>Endereços de IP desta máquina na rede local (IPv4).</summary>
    public static List<string> Enderecos()
    {
        var lista = new List<(int Prioridade, string Url)>();
        foreach (NetworkInterface adaptador in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adaptador.OperationalStatus != OperationalStatus.Up) continue;
            if (adaptador.NetworkInterfaceType is NetworkInterfaceType.Loopback
                or NetworkInterfaceType.Tunnel) continue;

            // Name filter drops virtual adapters, so phones are never shown addresses they cannot
            // reach.
            string nome = (adaptador.Description + " " + adaptador.Name).ToLowerInvariant();
            if (nome.Contains("virtual") || nome.Contains("vethernet") || nome.Contains("hyper-v")
                || nome.Contains("vmware") || nome.Contains("virtualbox") || nome.Contains("wsl")
                || nome.Contains("docker")) continue;

            // Wi-Fi addresses sort first because the phones connect over Wi-Fi.
            int prioridade = adaptador.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 0 : 1;
            foreach (var info in adaptador.GetIPProperties().UnicastAddresses)
            {
                if (info.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (!EhRedeLocal(info.Address)) continue;
                if (info.Address.ToString().StartsWith("169.254.")) continue;
                lista.Add((prioridade, $"http://{info.Address}:{Porta}"));
            }
        }
        // Distinct keeps the first occurrence, so the Wi-Fi entry wins over a duplicate.
        return lista.OrderBy(x => x.Prioridade).Select(x => x.Url).Distinct().ToList();
    }

    /// <summary>Ligado no login: sobe o servidor se esta máquina for o ponto de venda.</summary>
    public static void IniciarSeConfigurado()
    {
        try
        {
            var cfg = new ConfiguracaoServico();
            // Starts only when the configured machine matches this session's terminal, ignoring
            // case.
            if (string.Equals(cfg.Obter("mobile.computador"), Sessao.Terminal, StringComparison.OrdinalIgnoreCase))
                Iniciar(cfg.PortaMobile());
        }
        catch (Exception ex)
        {
            // Failure is recorded, not thrown, so the login that calls this still completes.
            UltimoErro = ex.Message;
        }
    }

    /// <summary>
    /// Only the edition's default port gets several attempts; a user-chosen port is tried once.
    /// </summary>
    public static void Iniciar(int porta)
        => Iniciar(porta, somenteLocal: false,
            tentativas: porta == Dominio.Edicao.Atual.PortaMobile ? Dominio.Edicao.Atual.PortasMobile : 1);

    /// <summary>
    /// Sobe o servidor escutando apenas no loopback, com a mesma montagem (middlewares,
    /// segurança, rotas) do servidor do celular, sem abrir a rede. Com a porta 0 o sistema
    /// escolhe uma porta livre.
    /// </summary>
    internal static void IniciarLocal()
        => Iniciar(0, somenteLocal: true, tentativas: 1);

    internal static void IniciarLocal(int porta, int tentativas)
        => Iniciar(porta, somenteLocal: true, tentativas: tentativas);

    /// <summary>
    /// Kestrel bind failures arrive as IOException or SocketException, sometimes wrapped; all count
    /// as "port busy".
    /// </summary>
    private static bool PortaOcupada(Exception? ex)
        => ex is IOException || ex?.InnerException is SocketException || ex is SocketException;

    /// <summary>Sobe em porta fixa, tentando as seguintes se a primeira estiver ocupada.</summary>
    private static void Iniciar(int porta, bool somenteLocal, int tentativas)
    {
        if (_app is not null) return;
        UltimoErro = null;
        // Port 0 lets the OS pick, so retrying is pointless; otherwise at least one attempt.
        tentativas = porta == 0 ? 1 : Math.Max(1, tentativas);

        Exception? ultima = null;
        for (int i = 0; i < tentativas; i++)
        {
            // Example: porta 5000 with 3 attempts tries 5000, 5001, 5002.
            int candidata = porta == 0 ? 0 : porta + i;
            if (candidata > 65535) break;

            WebApplication app = Montar(candidata, somenteLocal);
            Porta = candidata;
            try
            {
                // Runs StartAsync on the thread pool so blocking here cannot deadlock on the WPF
                // synchronization context.
                Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
                _app = app;
                // With port 0 the real port is known only after start.
                if (candidata == 0) Porta = new Uri(app.Urls.First()).Port; // porta sorteada pelo SO
                return;
            }
            catch (Exception ex)
            {
                ultima = ex;
                app.DisposeAsync();
                // Only a busy port moves on to the next candidate; any other error stops the loop.
                if (!PortaOcupada(ex)) break;
            }
        }

        // On failure Porta goes back to the requested value, not the last candidate.
        Porta = porta;
        UltimoErro = PortaOcupada(ultima)
            ? (tentativas > 1
                ? $"As portas {porta} a {porta + tentativas - 1} estão em uso por outros programas. Reinicie o computador e tente de novo."
                : $"A porta {porta} já está em uso por outro programa. Escolha outra porta nas configurações.")
            : ultima?.GetBaseException().Message;

        throw new RegraNegocioException("Não foi possível iniciar o acesso pelo celular.\n\n" + UltimoErro);
    }

    private static WebApplication Montar(int porta, bool somenteLocal)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            // Os bundles do front ficam ao lado do .exe (Wwwroot\celular, Wwwroot\vendedor);
            // sem isto o app roda na pasta de trabalho e o login responde "Failed to fetch".
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(o =>
        {
            if (somenteLocal) o.Listen(IPAddress.Loopback, porta); else o.ListenAnyIP(porta);
            o.AddServerHeader = false;
            // Request bodies are capped at 64 KB.
            o.Limits.MaxRequestBodySize = 64 * 1024;
            o.Limits.MaxConcurrentConnections = 500;
        });

        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        WebApplication app = builder.Build();
        // Security runs first so non-private origins get 403 before error handling or routes run.
        app.Use(Seguranca);
        app.Use(RegistroErros.Passar);
        app.Use(RespostaUnica.Passar);
        Rotas.Mapear(app);

        return app;
    }

    public static void Parar()
    {
        WebApplication? app = _app;
        // Cleared before stopping so Ativo turns false and Iniciar can run again; all tokens die
        // with the server.
        _app = null;
        Sessoes.Clear();
        if (app is null) return;
        try
        {
            Task.Run(async () =>
            {
                // Allows 2 seconds for a graceful stop; the outer wait gives up after 5, and
                // errors are swallowed.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await app.StopAsync(cts.Token);
                await app.DisposeAsync();
            }).Wait(TimeSpan.FromSeconds(5));
        }
        catch { }
    }

    /// <summary>
    /// Proteção de rede: só aceita conexões dos endereços privados e anexa cabeçalhos
    /// básicos de segurança. Dados da empresa nunca saem da rede local.
    /// </summary>
    private static async Task Seguranca(HttpContext ctx, Func<Task> proximo)
    {
        IPAddress? origem = ctx.Connection.RemoteIpAddress;
        // A connection with no remote address is refused as well.
        if (origem is null || !EhRedeLocal(origem))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var cab = ctx.Response.Headers;
        cab["X-Content-Type-Options"] = "nosniff";
        cab["X-Frame-Options"] = "DENY";
        cab["Referrer-Policy"] = "no-referrer";
        cab["Cache-Control"] = "no-store";
        cab["Content-Security-Policy"] = "default-src 'self'; script-src 'self' 'unsafe-inline'; "
            + "style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:; connect-src 'self'; "
            + "frame-ancestors 'none'; base-uri 'none'; form-action 'self'";

        await proximo();
    }

    /// <summary>Só endereços privados (IETF) e loopback. Usado também na checagem de login.</summary>
    public static bool EhRedeLocal(IPAddress ip)
    {
        // Mapped addresses from dual-stack sockets are checked against the IPv4 ranges.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;

        byte[] b = ip.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }

    // ------------------------------------------------------------------ contencao de login

    /// <summary>Chave de origem: IPv6 pelo prefixo de 64 bits, IPv4 pelo endereço.</summary>
    internal static string ChaveOrigem(IPAddress? ip)
    {
        // All connections without an address share the single key "?".
        if (ip is null) return "?";
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily != AddressFamily.InterNetworkV6) return ip.ToString();

        byte[] b = ip.GetAddressBytes();
        // Zeroing the interface half makes 2001:db8::1 and 2001:db8::2 both "2001:db8::/64", so
        // rotating addresses in one subnet share a counter.
        Array.Clear(b, 8, 8);
        return new IPAddress(b) + "/64";
    }

    /// <summary>
    /// Duas gavetas (origem e login) mais teto global por minuto, para frear tentativa
    /// paralela por várias fontes. Entre elas vale o que faltar mais, e nunca é hora passada.
    /// </summary>
    internal static TimeSpan? BloqueioLogin(string origem, string login)
    {
        TimeSpan? mais = null;
        // Takes the longest remaining wait of the three; null when none is blocking.
        foreach (TimeSpan? b in new[] { FalhasOrigem.Bloqueio(origem), FalhasLogin.Bloqueio(ChaveLogin(login)), BloqueioGlobal() })
            if (b is TimeSpan t && (mais is null || t > mais)) mais = t;
        return mais;
    }

    /// <summary>Soma falha na origem e no login. Verdadeiro quando o login acaba de passar dos livres.</summary>
    internal static bool RegistrarFalhaLogin(string origem, string login)
    {
        // The global counter rises even when the per-key buckets are full and refuse the key.
        RegistrarFalhaGlobal();
        FalhasOrigem.RegistrarFalha(origem);
        return FalhasLogin.RegistrarFalha(ChaveLogin(login));
    }

    /// <summary>Login certo zera o login e a origem; o teto por minuto segue por conta.</summary>
    internal static void LimparFalhasLogin(string origem, string login)
    {
        FalhasOrigem.Limpar(origem);
        FalhasLogin.Limpar(ChaveLogin(login));
    }

    /// <summary>
    /// Trimmed and lowercased, so "Admin " and "admin" count as the same login.
    /// </summary>
    private static string ChaveLogin(string login) => (login ?? "").Trim().ToLowerInvariant();

    private static void RegistrarFalhaGlobal()
    {
        lock (TravaGlobal)
        {
            DateTime agora = DateTime.UtcNow;
            // Fixed window: it opens at the first failure after the previous minute ended, not a
            // sliding minute.
            if (agora - _janelaGlobal >= TimeSpan.FromMinutes(1)) { _janelaGlobal = agora; _falhasGlobal = 0; }
            _falhasGlobal++;
        }
    }

    private static TimeSpan? BloqueioGlobal()
    {
        lock (TravaGlobal)
        {
            DateTime fim = _janelaGlobal + TimeSpan.FromMinutes(1);
            // Thirty failures inside one window block every login until that window ends.
            return _falhasGlobal >= MaxFalhasPorMinuto && fim > DateTime.UtcNow ? fim - DateTime.UtcNow : null;
        }
    }

    // ------------------------------------------------------------------ sessões

    private record SessaoMobile(int UsuarioId, DateTime ExpiraEm);

    internal static string CriarSessao(int usuarioId)
    {
        // Expired sessions are purged on every new login.
        foreach (var par in Sessoes)
            if (par.Value.ExpiraEm < DateTime.UtcNow)
                Sessoes.TryRemove(par.Key, out _);

        // Evicts the soonest-expiring sessions down to 499, so adding this one leaves at most 500.
        if (Sessoes.Count >= 500)
            foreach (var par in Sessoes.OrderBy(x => x.Value.ExpiraEm).Take(Sessoes.Count - 499).ToList())
                Sessoes.TryRemove(par.Key, out _);

        // 32 random bytes become 43 URL-safe characters with no padding.
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Sessoes[token] = new SessaoMobile(usuarioId, DateTime.UtcNow + DuracaoSessao);
        return token;
    }

    internal static void EncerrarSessao(string token) => Sessoes.TryRemove(token, out _);

    internal static string? Token(HttpContext ctx)
    {
        string cabecalho = ctx.Request.Headers.Authorization.ToString();
        // The "Bearer " scheme is matched case-sensitively; its 7 characters are cut off.
        return cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) ? cabecalho[7..].Trim() : null;
    }

    /// <summary>Valida o token do celular e renova a expiração. Null se inválido ou vencido.</summary>
    internal static Usuario? UsuarioDaRequisicao(HttpContext ctx)
    {
        string? token = Token(ctx);
        return token is null ? null : UsuarioDaSessao(token, renovar: true);
    }

    /// <summary>
    /// Valida um token e, se pedido, renova a expiração. Null se o token for inválido ou
    /// vencido, ou se o usuário estiver inativo ou sem acesso pelo celular.
    /// </summary>
    internal static Usuario? UsuarioDaSessao(string token, bool renovar)
    {
        if (!Sessoes.TryGetValue(token, out SessaoMobile? sessao)) return null;
        if (sessao.ExpiraEm < DateTime.UtcNow) { Sessoes.TryRemove(token, out _); return null; }

        // The user is reloaded on every request, so deactivating them or removing mobile access
        // ends the session at once.
        Usuario? usuario = new UsuarioServico().Obter(sessao.UsuarioId);
        if (usuario is null || !usuario.Ativo || !usuario.AcessoMobile)
        {
            Sessoes.TryRemove(token, out _);
            return null;
        }
        // TryUpdate succeeds only if the session is unchanged; if another request changed or
        // removed it, this renewal is skipped.
        if (renovar) Sessoes.TryUpdate(token, sessao with { ExpiraEm = DateTime.UtcNow + DuracaoSessao }, sessao);
        return usuario;
    }
}

/// <summary>
/// Balde de tentativas com teto de memória.
/// As primeiras falhas são livres; depois o bloqueio dobra a cada erro, até 30 minutos.
/// Ao encher: descarta os registros ociosos e depois os livres mais antigos.
/// </summary>
internal sealed class LimiteTentativas
{
    private static readonly TimeSpan Ociosidade = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan BloqueioSaturado = TimeSpan.FromMinutes(1);

    private readonly int _livres;
    private readonly int _capacidade;
    private readonly ConcurrentDictionary<string, Registro> _itens;
    private readonly object _poda;

    public LimiteTentativas(int livres = 4, int capacidade = 5000)
    {
        _livres = livres;
        _capacidade = capacidade;
        _itens = new ConcurrentDictionary<string, Registro>();
        _poda = new object();
    }

    public int Quantidade => _itens.Count;

    public TimeSpan? Bloqueio(string chave)
    {
        DateTime agora = DateTime.UtcNow;
        if (_itens.TryGetValue(chave, out Registro? r))
            return r.BloqueadoAte > agora ? r.BloqueadoAte - agora : (TimeSpan?)null;

        // When the table is full and cannot be pruned, unknown keys are blocked for one minute.
        return TemEspaco(agora) ? null : (TimeSpan?)BloqueioSaturado;
    }

    /// <summary>Devolve true na primeira falha que ultrapassa os livres desta chave.</summary>
    public bool RegistrarFalha(string chave)
    {
        DateTime agora = DateTime.UtcNow;
        // A new key is not counted when there is no room; it falls under the saturation block
        // above instead.
        if (!_itens.ContainsKey(chave) && !TemEspaco(agora)) return false;

        Registro novo = _itens.AddOrUpdate(chave, _ => Proximo(null, agora), (_, r) => Proximo(r, agora));
        // True only once, at the fifth failure when livres is 4.
        return novo.Quantidade == _livres + 1;
    }

    public void Limpar(string chave) => _itens.TryRemove(chave, out _);

    private Registro Proximo(Registro? r, DateTime agora)
    {
        // An unblocked record idle for over 30 minutes starts counting from zero again.
        if (r is not null && r.BloqueadoAte <= agora && agora - r.UltimaFalha > Ociosidade)
            r = null;

        int n = (r?.Quantidade ?? 0) + 1;
        // With livres 4: failures 1–4 are free, then 1, 2, 4, 8, 16 minutes, capped at 30.
        DateTime ate = n > _livres
            ? agora.AddMinutes(Math.Min(30, Math.Pow(2, n - _livres - 1)))
            : DateTime.MinValue;
        return new Registro(n, ate, agora);
    }

    private bool TemEspaco(DateTime agora)
    {
        if (_itens.Count < _capacidade) return true;

        lock (_poda)
        {
            // Checked again under the lock because another thread may have pruned meanwhile.
            if (_itens.Count < _capacidade) return true;

            foreach (var (c, r) in _itens)
                if (r.BloqueadoAte <= agora && agora - r.UltimaFalha > Ociosidade)
                    _itens.TryRemove(c, out _);

            // Trims to 90% (4500 of 5000), oldest last failure first; blocked records are never
            // evicted.
            if (_itens.Count >= _capacidade * 9 / 10)
            {
                int tirar = _itens.Count - _capacidade * 9 / 10;
                foreach (var p in _itens.Where(x => x.Value.BloqueadoAte <= agora)
                    .OrderBy(x => x.Value.UltimaFalha).Take(tirar).ToList())
                    _itens.TryRemove(p.Key, out _);
            }
            // Can still be full when almost every record is blocked.
            return _itens.Count < _capacidade;
        }
    }

    private sealed record Registro(int Quantidade, DateTime BloqueadoAte, DateTime UltimaFalha);
}
