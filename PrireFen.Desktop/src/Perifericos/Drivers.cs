using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Perifericos;

/// <summary>Comunicação com os equipamentos: HTTP, TCP, serial e impressora.</summary>
internal static class Drivers
{
    /// <summary>
    /// Envia o comando do dispositivo. Com o pulso ligado no cadastro, espera o intervalo e envia o
    /// segundo comando (desliga o relé, fecha a cancela); <paramref name="pulsar"/> falso envia só o primeiro.
    /// </summary>
    public static async Task<ResultadoDispositivo> EnviarAsync(Dispositivo d, ParametrosDispositivo p,
        ContextoEnvio ctx, bool pulsar = true)
    {
        var primeiro = await EnviarComandoAsync(d, p, ctx, segundo: false);
        if (!primeiro.Sucesso || !pulsar || p.Pulso != true) return primeiro;

        await Task.Delay(p.PulsoMsEfetivo);
        var segundo = await EnviarComandoAsync(d, p, ctx, segundo: true);
        return segundo.Sucesso
            ? segundo with { Mensagem = $"{primeiro.Mensagem} · após {p.PulsoMsEfetivo} ms: {segundo.Mensagem}" }
            : ResultadoDispositivo.Falha($"O primeiro comando saiu, mas o segundo do pulso falhou: {segundo.Mensagem}", segundo.Resposta);
    }

    /// <summary>
    /// Envia o comando do dispositivo pela conexão configurada e devolve o resultado da operação.
    /// </summary>
    private static async Task<ResultadoDispositivo> EnviarComandoAsync(Dispositivo d, ParametrosDispositivo p,
        ContextoEnvio ctx, bool segundo)
    {
        switch (d.Conexao)
        {
            case ConexaoDispositivo.TcpHttp:
            {
                // The second command goes to Url2 when it is set, otherwise to the main address.
                var url = segundo ? (p.Url2 ?? d.Endereco) : d.Endereco;
                var corpo = segundo ? p.Corpo2 : p.Corpo;
                // Os modelos substituem aqui, no uso. O que está salvo continua sendo o texto original.
                return await HttpAsync(url ?? "", p, corpo, ctx);
            }

            case ConexaoDispositivo.Tcp:
            {
                var env = Comando(d, p, segundo);
                // An empty command fails before any connection is opened.
                if (env.Length == 0)
                    return ResultadoDispositivo.Falha("Nenhum comando configurado.");
                var resp = await TcpTrocarAsync(d.Endereco ?? "", env, p.LerResposta == true, p.TimeoutEfetivo);
                return Enviado(env, resp, p.LerResposta == true);
            }

            case ConexaoDispositivo.Serial:
            {
                var env = Comando(d, p, segundo);
                if (env.Length == 0)
                    return ResultadoDispositivo.Falha("Nenhum comando configurado.");
                var resp = await SerialTrocarAsync(d.Endereco ?? "", p, env, p.LerResposta == true, p.TimeoutEfetivo);
                return Enviado(env, resp, p.LerResposta == true);
            }

            case ConexaoDispositivo.Impressora:
            {
                var env = Comando(d, p, segundo);
                if (env.Length == 0)
                    return ResultadoDispositivo.Falha("Nenhum comando configurado.");
                await ImpressoraRaw.EnviarAsync(d.Endereco ?? "", env,
                    $"Obveria Commerce — {d.Nome}", p.TimeoutEfetivo);
                return new ResultadoDispositivo(true, $"Comando enviado à impressora ({env.Length} bytes).");
            }

            default: // Nenhuma: o dispositivo só envia eventos ao sistema
                return ResultadoDispositivo.Falha(
                    "Este dispositivo não tem conexão configurada (apenas envia eventos ao sistema).");
        }
    }

    private static byte[] Comando(Dispositivo d, ParametrosDispositivo p, bool segundo)
    {
        // The default pulse applies only to the first command of a drawer. A drawer's second
        // command, when empty, still fails as empty.
        var envio = segundo ? p.Comando2 : p.Comando;
        // Gaveta sem comando configurado: usa o pulso padrão de abertura.
        if (string.IsNullOrWhiteSpace(envio) && !segundo && d.Tipo == TipoDispositivo.Gaveta)
            return Carga.Hex("1B 70 00 19 FA");
        return Carga.Ler(envio, p.FormatoEfetivo);
    }

    private static ResultadoDispositivo Enviado(byte[] enviado, byte[] resposta, bool leu)
    {
        if (!leu)
            return new ResultadoDispositivo(true, $"Comando enviado ({enviado.Length} bytes).");
        // When a reply was expected, getting no bytes counts as a failure even though the command
        // was sent.
        return resposta.Length == 0
            ? ResultadoDispositivo.Falha("Comando enviado, mas o dispositivo não respondeu no tempo limite.")
            : new ResultadoDispositivo(true, "Comando enviado; resposta: " + Carga.Exibir(resposta, 200),
                Resposta: Carga.Exibir(resposta, 200));
    }

    public static async Task<ResultadoDispositivo> HttpAsync(string url, ParametrosDispositivo p, string? corpo, ContextoEnvio ctx)
    {
        // Values are escaped for a URL before parsing, so a value cannot break the address apart.
        url = Modelo(url, ctx, Uri.EscapeDataString); // valores dos modelos entram na URL escapados
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "http" && uri.Scheme != "https"))
            return ResultadoDispositivo.Falha("URL inválida: " + url);

        string? senha = null;
        // The password is only unprotected when there is both a user and a stored password. A user
        // with no stored password sends an empty one.
        if (!string.IsNullOrWhiteSpace(p.Usuario) && !string.IsNullOrEmpty(p.SenhaProtegida))
        {
            senha = SegredoLocal.Revelar(p.SenhaProtegida, out var motivo);
            if (senha is null) return ResultadoDispositivo.Falha(motivo ?? "Senha do dispositivo indisponível.");
        }

        using var req = new HttpRequestMessage(new HttpMethod(p.MetodoEfetivo), uri);
        var tipo = string.IsNullOrWhiteSpace(p.TipoConteudo) ? "application/json" : p.TipoConteudo.Trim();

        // Corpo: GET não leva. Modelos viram o texto real só no envio.
        if (!string.IsNullOrEmpty(corpo) && p.MetodoEfetivo != "GET")
        {
            var json = tipo.Contains("json", StringComparison.OrdinalIgnoreCase);
            var formulario = tipo.Contains("form-urlencoded", StringComparison.OrdinalIgnoreCase);
            var texto = Modelo(corpo, ctx, json ? Drivers.EscaparJson
                : formulario ? Uri.EscapeDataString : s => s);
            req.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(texto));
            // A content type that cannot be parsed is sent as application/json, even though the
            // text was escaped according to the configured type.
            req.Content.Headers.ContentType = MediaTypeHeaderValue.TryParse(tipo, out var mt)
                ? mt : new MediaTypeHeaderValue("application/json");
        }

        foreach (var (nome, valor) in p.ListarCabecalhos())
        {
            var v = Modelo(valor, ctx, s => s); // cabeçalho: os valores entram sem escape
            // Headers that belong to the body, such as Content-Type, are rejected here and added
            // to the content. With no body they have nowhere to go and are dropped.
            if (!req.Headers.TryAddWithoutValidation(nome, v))
                req.Content?.Headers.TryAddWithoutValidation(nome, v);
        }

        using var cts = new CancellationTokenSource(p.TimeoutEfetivo);
        HttpClient cliente = Drivers.Http;
        HttpClient? proprio = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(p.Usuario))
            {
                if (p.DigestEfetivo)
                {
                    // O handler guarda a credencial e responde ao desafio; cliente próprio, descartado no fim.
                    var digest = new HttpClient(new SocketsHttpHandler
                    {
                        Credentials = new NetworkCredential(p.Usuario.Trim(), senha ?? ""),
                        PreAuthenticate = false, AllowAutoRedirect = false,
                        ConnectTimeout = TimeSpan.FromSeconds(10)
                    });
                    // The per-request token sets the deadline, so the client's own timeout is
                    // turned off.
                    digest.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                    proprio = digest;
                    cliente = proprio;
                }
                else
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes($"{p.Usuario.Trim()}:{senha}")));
                }
            }

            // ResponseHeadersRead keeps the body from being buffered whole; LerLimitadoAsync reads
            // only the capped prefix.
            using var resp = await cliente.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            var texto2 = await LerLimitadoAsync(resp, cts.Token);
            var status = (int)resp.StatusCode;
            var detalhe = string.IsNullOrWhiteSpace(texto2) ? "" : " — " + texto2;

            if (status is >= 200 and <= 299)
                return new ResultadoDispositivo(true, $"HTTP {status} {resp.ReasonPhrase}{detalhe}", Resposta: texto2);
            var hint = status is 401 or 403 ? " (usuário/senha ou permissão recusados pelo equipamento)"
                     : status == 404 ? " (endereço não existe no equipamento — confira a URL no manual)" : "";
            return ResultadoDispositivo.Falha($"O equipamento respondeu HTTP {status} {resp.ReasonPhrase}{hint}{detalhe}", texto2);
        }
        catch (OperationCanceledException)
        {
            return ResultadoDispositivo.Falha(
                $"{uri.Host} não respondeu em {p.TimeoutEfetivo} ms (equipamento desligado, IP errado ou fora da rede).");
        }
        catch (HttpRequestException erroHttp)
        {
            return ResultadoDispositivo.Falha("Não foi possível conectar a " + uri.Host + ": " + erroHttp.GetBaseException().Message);
        }
        finally
        {
            // Only the digest client created for this call is disposed.
            proprio?.Dispose(); // o cliente compartilhado nunca é descartado
        }
    }

    /// <summary>Lê a resposta sem deixar um corpo grande estourar a memória: no máximo 2 KB.</summary>
    private static async Task<string> LerLimitadoAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        await using var s = await resp.Content.ReadAsStreamAsync(ct);
        var buf = new byte[2048];
        var total = 0;
        int n;
        // Reads at most 2048 bytes, and stops early when the stream ends; anything past that is
        // never read. A 5000-byte body decodes only its first 2048 bytes, and the text is then cut
        // to 200 characters plus "…".
        while (total < buf.Length && (n = await s.ReadAsync(buf.AsMemory(total, buf.Length - total), ct)) > 0)
            total += n;
        var texto = Encoding.UTF8.GetString(buf, 0, total).Replace("\r", " ").Replace("\n", " ").Trim();
        return texto.Length > 200 ? texto[..200] + "…" : texto;
    }

    /// <summary>Escapa para JSON e tira as aspas das pontas (a sequência continua dentro de "…").</summary>
    private static string EscaparJson(string s)
    {
        var bruto = JsonSerializer.Serialize(s);
        // Serializing a string always gives a quoted JSON string, so one character is dropped from
        // each end. A line break inside the text comes out as the two characters \n.
        return bruto[1..^1];
    }

    /// <summary>
    /// Shared by every call. Pooled connections are renewed every 2 minutes, so an address change
    /// on the network is picked up without restarting.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(10),
        AllowAutoRedirect = false // sem redirect
    })
    {
        // Each call passes its own cancellation token, so the client itself never times out.
        Timeout = System.Threading.Timeout.InfiniteTimeSpan // timeout é por requisição (token)
    };

    /// <summary>O texto despachado: trocado pelo modelo <b>no envio</b>, nunca gravado assim.</summary>
    internal static string Modelo(string texto, ContextoEnvio ctx, Func<string, string> escapar)
    {
        // A text with no '{' cannot hold a placeholder and is returned as is. Placeholders match
        // without regard to case, and each value goes through the escaping chosen by the caller.
        // {datahora} is local time with no offset.
        if (!texto.Contains('{')) return texto;
        return texto
            .Replace("{motivo}", escapar(ctx.Motivo ?? ""), StringComparison.OrdinalIgnoreCase)
            .Replace("{usuario}", escapar(ctx.Usuario ?? ""), StringComparison.OrdinalIgnoreCase)
            .Replace("{dispositivo}", escapar(ctx.Dispositivo), StringComparison.OrdinalIgnoreCase)
            .Replace("{terminal}", escapar(Dados.Banco.Terminal), StringComparison.OrdinalIgnoreCase)
            .Replace("{datahora}", escapar(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")), StringComparison.OrdinalIgnoreCase);
    }

    #region TCP

    /// <summary>
    /// Troca TCP bruta: envia e, se pedido, lê a resposta até o equipamento parar de falar.
    /// <c>completo</c>, se dado, é testado a cada chegada de bytes: com ele a leitura encerra
    /// assim que a resposta se fecha (ex.: quadro STX…ETX da balança), sem esperar o silêncio.
    /// Sem ele a leitura encerra após 200 ms sem dados — estratégia para resposta aberta.
    /// </summary>
    public static async Task<byte[]> TcpTrocarAsync(string endereco, byte[] envio, bool ler, int timeoutMs,
        Func<List<byte>, bool>? completo = null)
    {
        var (host, porta) = DispositivoServico.ValidarHostPorta(endereco);

        // One deadline covers connecting, sending and reading together, not each step on its own.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var cliente = new TcpClient { NoDelay = true };
        try
        {
            await cliente.ConnectAsync(host, porta, cts.Token);
            var rede = cliente.GetStream();
            if (envio.Length > 0) await rede.WriteAsync(envio, cts.Token);
            await rede.FlushAsync(cts.Token);

            if (!ler) return [];

            var buf = new List<byte>();
            var tmp = new byte[512];
            while (!cts.IsCancellationRequested)
            {
                // Depois de chegar algo, só um intervalo curto sem dado encerra: há equipamento
                // que manda a resposta em pacotes separados.
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                // The 200 ms silence window starts only after the first bytes arrive, and only
                // when there is no completo test. Until then only the overall timeout applies. A
                // new linked source on each pass restarts the window for every read.
                if (buf.Count > 0 && completo == null)
                    espera.CancelAfter(200);
                int n;
                try
                {
                    n = await rede.ReadAsync(tmp, espera.Token);
                }
                catch (OperationCanceledException)
                {
                    // This catch takes both the silence window and the overall timeout, and both
                    // return what has arrived. So the outer timeout catch only sees time running
                    // out while connecting, writing or flushing.
                    break; // acabou o tempo de resposta: devolve o que chegou
                }
                // Zero bytes means the equipment closed the connection, so the reply is over.
                if (n == 0) break;
                buf.AddRange(tmp.AsSpan(0, n).ToArray());
                // Stops after a little over 4096 bytes even if the frame never completes.
                if (completo?.Invoke(buf) == true || buf.Count > 4096) break;
            }
            return buf.ToArray();
        }
        catch (OperationCanceledException)
        {
            throw new FalhaDispositivoException(
                $"Sem conexão com {host}:{porta} em {timeoutMs} ms. Confira o IP, a porta e se o equipamento está ligado na rede.");
        }
        catch (SocketException erroRede)
        {
            var msg = erroRede.SocketErrorCode switch
            {
                SocketError.ConnectionRefused =>
                    $"{host}:{porta} recusou a conexão (porta errada ou serviço desligado no equipamento).",
                SocketError.HostNotFound or SocketError.NoData =>
                    $"Endereço {host} não encontrado na rede.",
                SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostUnreachable =>
                    $"{host} não está acessível pela rede.",
                _ => $"Falha de rede com {host}:{porta}: {erroRede.Message}"
            };
            throw new FalhaDispositivoException(msg);
        }
        catch (IOException ioex)
        {
            throw new FalhaDispositivoException($"A conexão com {host}:{porta} caiu: {ioex.GetBaseException().Message}");
        }
    }
    #endregion

    #region Serial

    /// <summary>Troca serial bruta: abre, envia e (se pedido) lê até o silêncio. Sem <c>completo</c>,
    /// a resposta acaba quando o equipamento para de falar por 150 ms.</summary>
    public static Task<byte[]> SerialTrocarAsync(string porta, ParametrosDispositivo p, byte[] envio, bool ler,
        int timeoutMs, Func<List<byte>, bool>? completo = null)
    {
        // SerialPort calls block, so the whole exchange runs on the thread pool.
        return Task.Run<byte[]>(() =>
        {
            // Nome da porta como o sistema lista (COM3).
            var sp = new SerialPort(porta.Trim().ToUpperInvariant(), p.BaudEfetivo, Paridade(p.ParidadeEfetiva),
                                                p.BitsDadosEfetivo, Parada(p.BitsParadaEfetivo))
            {
                ReadTimeout = 100,
                WriteTimeout = Math.Max(500, timeoutMs),
                Handshake = Handshake.None,
                DtrEnable = p.DtrRtsEfetivo,
                RtsEnable = p.DtrRtsEfetivo
            };
            using var _ = sp;
            // FileNotFoundException is an IOException, so its filtered catch must stay ahead of
            // the general IOException catch.
            try { sp.Open(); }
            catch (UnauthorizedAccessException)
            { throw new FalhaDispositivoException($"A porta {porta} está em uso por outro programa (ou outra janela do sistema)."); }
            catch (IOException iox) when (iox is FileNotFoundException)
            { throw new FalhaDispositivoException($"A porta {porta} não existe neste computador. Portas disponíveis: {PortasTexto()}."); }
            catch (IOException iox)
            { throw new FalhaDispositivoException($"Não foi possível abrir {porta}: {iox.Message}"); }
            catch (ArgumentException)
            { throw new FalhaDispositivoException($"Nome de porta inválido: {porta}."); }

            try
            {
                // Drops bytes left over from earlier traffic so they do not mix into this reply.
                sp.DiscardInBuffer();
                if (envio.Length > 0) sp.Write(envio, 0, envio.Length);
                // With no reply to read, the flush makes sure the command has left before the port
                // closes.
                if (!ler) { sp.BaseStream.Flush(); return []; }

                var buf = new List<byte>();
                var tmp = new byte[256];
                var cronom = Stopwatch.StartNew();
                long ultimoDado = 0;
                while (cronom.ElapsedMilliseconds < timeoutMs)
                {
                    if (sp.BytesToRead > 0)
                    {
                        // Reads only what is already waiting, so Read does not block on the 100 ms
                        // ReadTimeout.
                        var lidos = sp.Read(tmp, 0, Math.Min(tmp.Length, sp.BytesToRead));
                        buf.AddRange(tmp.AsSpan(0, lidos).ToArray());
                        ultimoDado = cronom.ElapsedMilliseconds;
                        // Encerra na hora com o quadro completo; sem isso, espera a inatividade ou o tempo.
                        if (completo?.Invoke(buf) == true) break;
                        if (buf.Count > 4096) break; // quadro real de balança/visor é pequeno
                        continue;
                    }
                    // The 150 ms silence counts only after the first byte and only without
                    // completo; before that, the loop polls every 10 ms until timeoutMs.
                    if (buf.Count > 0 && completo == null && cronom.ElapsedMilliseconds - ultimoDado > 150) break;
                    Thread.Sleep(10);
                }

                return buf.ToArray();
            }
            catch (TimeoutException)
            { throw new FalhaDispositivoException($"Tempo esgotado ao escrever na porta {porta}."); }
            catch (IOException iox)
            { throw new FalhaDispositivoException($"Erro na porta {porta}: {iox.Message}"); }
        });
    }

    /// <summary>Nomes de porta disponíveis, ordenados por tamanho e depois por nome.</summary>
    public static string[] Portas()
    {
        try
        {
            return SerialPort.GetPortNames()
                             .Distinct()
                             .OrderBy(n => n.Length)     // COM2 antes de COM10
                             .ThenBy(n => n)
                             .ToArray();
        }
        catch { return []; }
    }

    private static string PortasTexto()
    {
        var ps = Portas();
        return ps.Length > 0 ? string.Join(", ", ps) : "nenhuma";
    }

    private static Parity Paridade(string? p) => p switch
    {
        "Par" => Parity.Even,
        "Impar" => Parity.Odd,
        "Marca" => Parity.Mark,
        "Espaco" => Parity.Space,
        _ => Parity.None,
    };

    private static StopBits Parada(string? s) => s switch
    {
        "2" => StopBits.Two,
        "1.5" => StopBits.OnePointFive,
        _ => StopBits.One,
    };

    #endregion

    #region Leitura de peso

    /// <summary>
    /// Pede o peso e devolve o valor em kg. A saída <c>Kg</c> é o que a área de vendas usa
    /// para preencher a quantidade; <c>Mensagem</c> vai para o label da tela.
    /// </summary>
    public static async Task<ResultadoDispositivo> LerPesoAsync(Dispositivo d, ParametrosDispositivo p)
    {
        var pedido = Carga.Hex(p.SolicitacaoEfetiva); // vazio: só vigia o fio
        // When a request is sent, the reply starts right after it, so the start of the buffer can
        // be trusted. When only listening on the line, the first bytes may be the middle of a
        // frame.
        var inicioConfiavel = pedido.Length > 0;
        LeituraPeso? ultima = null;
        var ultimaBruta = Array.Empty<byte>();
        // With zero attempts the loop never runs, and the result is "Sem leitura."
        for (var tentativa = 0; tentativa < p.TentativasEfetivas; tentativa++)
        {
            // Waits 300 ms between attempts, not before the first one.
            if (tentativa > 0) await Task.Delay(300); // respiro entre as tentativas
            var bruto = d.Conexao == ConexaoDispositivo.Tcp
                ? await TcpTrocarAsync(d.Endereco ?? "", pedido, ler: true, p.TimeoutEfetivo,
                    b => ProtocoloBalanca.QuadroCompleto(b, inicioConfiavel))
                : await SerialTrocarAsync(d.Endereco ?? "", p, pedido, ler: true, p.TimeoutEfetivo,
                    b => ProtocoloBalanca.QuadroCompleto(b, inicioConfiavel));
            ultimaBruta = bruto;
            ultima = ProtocoloBalanca.Interpretar(bruto, p.CasasEfetivas, inicioConfiavel);

            // Repete enquanto o peso estiver transitório ou chegar um quadro não reconhecido.
            if (ultima.Situacao != SituacaoPeso.Transitorio &&
                !(ultima.Situacao == SituacaoPeso.Desconhecido && bruto.Length > 0)) break;
        }
        if (ultima is null) return ResultadoDispositivo.Falha("Sem leitura.");
        // Shows up to 60 bytes of the last raw frame so the operator can see what the scale sent.
        var hex = ultimaBruta.Length > 0 ? Carga.Exibir(ultimaBruta, 60) : null;
        return ultima.Ok
            ? new ResultadoDispositivo(true, "Peso: " + ultima.Mensagem, ultima.Kg, hex, ultima.Situacao)
            : new ResultadoDispositivo(false, ultima.Mensagem, Resposta: hex, Situacao: ultima.Situacao);
    }

    #endregion
}
