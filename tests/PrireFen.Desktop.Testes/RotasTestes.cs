/*
 * Drives the mobile server's HTTP routes end to end on loopback. ServidorRotas is a class fixture
 * shared by every test in RotasTestes. It prepares the test database, creates an administrator
 * with mobile access, switches on the Pedidos, Posto and Dispositivos modules and starts
 * ServidorMobile, undoing the last two on Dispose. ModulosDoTeste switches modules and hands back
 * an IDisposable that restores the earlier set, and Escuta plays a TCP or HTTP device. Each test
 * logs in, calls routes, and checks both the JSON answers and the database state read through the
 * services.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Servidor;
using PrireFen.Dominio;
using PrireFen.Testes;
using Xunit;

namespace PrireFen.Desktop.Testes;

/// <summary>O servidor do celular no loopback e um usuário criado pelo teste, para as rotas.</summary>
public sealed class ServidorRotas : IDisposable
{
    /// <summary>
    /// Every user made by Criar shares this password, so Entrar can log in any of them.
    /// </summary>
    public const string Senha = "Senha@123";
    public Usuario Usuario { get; }
    private readonly IDisposable _modulos;

    /// <summary>
    /// Garantir must run first, because Criar saves the user in BancoDeTeste.Admin's name. The
    /// modules are switched on before IniciarLocal starts the server.
    /// </summary>
    public ServidorRotas()
    {
        BancoDeTeste.Garantir();
        Usuario = Criar(PerfilUsuario.Administrador);
        _modulos = ModulosDoTeste.Ligar(Modulos.Pedidos, Modulos.Posto, Modulos.Dispositivos);
        ServidorMobile.IniciarLocal();
    }

    /// <summary>Um usuário novo, criado pela tela de usuários (UsuarioServico.Salvar).</summary>
    public static Usuario Criar(PerfilUsuario perfil) => new UsuarioServico().Salvar(new Usuario
    {
        Login = "cel" + Guid.NewGuid().ToString("N")[..8], Nome = "Celular", Perfil = perfil, AcessoMobile = true,
    }, Senha, BancoDeTeste.Admin.Id);

    /// <summary>
    /// Each call returns a fresh client with no token, aimed at the port the running server
    /// reports; callers dispose it.
    /// </summary>
    public HttpClient Cliente() => new() { BaseAddress = new Uri($"http://127.0.0.1:{ServidorMobile.Porta}") };

    /// <summary>Entra pelo /api/login e devolve o cliente com o token.</summary>
    public async Task<HttpClient> Entrar(Usuario? usuario = null)
    {
        var http = Cliente();
        var r = await http.PostAsJsonAsync("/api/login", new { login = (usuario ?? Usuario).Login, senha = Senha });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var token = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    /// <summary>
    /// Stops the server before restoring the modules, the reverse of the order used in the
    /// constructor.
    /// </summary>
    public void Dispose()
    {
        ServidorMobile.Parar();
        _modulos.Dispose();
    }
}

/// <summary>Liga ou desliga módulos pela tela de Módulos (Modulos.Salvar) e devolve os de antes ao descartar.</summary>
internal static class ModulosDoTeste
{
    public static IDisposable Ligar(params string[] modulos) => Trocar(modulos, true);

    public static IDisposable Desligar(params string[] modulos) => Trocar(modulos, false);

    /// <summary>
    /// Snapshots the switched-on modules and the segment, then saves either their union with the
    /// requested modules or the set without them. It asserts that each requested module now reports
    /// the wanted state and returns a restore of the snapshot. For example, with Pedidos on,
    /// Ligar(Posto) saves Pedidos and Posto, and disposing saves Pedidos alone again.
    /// </summary>
    private static IDisposable Trocar(string[] modulos, bool ligar)
    {
        var admin = BancoDeTeste.Admin.Id;
        var antes = Modulos.Ligados.ToList();
        // Em branco o segmento volta a ficar sem valor.
        var segmento = new ConfiguracaoServico().Obter(Modulos.ChaveSegmento) ?? "";
        Modulos.Salvar(ligar ? antes.Union(modulos) : antes.Except(modulos), segmento, admin);
        Assert.All(modulos, m => Assert.True(Modulos.Ativo(m) == ligar, m));
        // The restore saves the same segment read above, so a round trip never alters it.
        return new Desfazer(() => Modulos.Salvar(antes, segmento, admin));
    }

    /// <summary>
    /// Wraps the restore action so callers can scope a module change with a using statement.
    /// </summary>
    private sealed class Desfazer(Action acao) : IDisposable { public void Dispose() => acao(); }
}

/// <summary>
/// Ouve uma conexão TCP no loopback, no lugar do equipamento, e guarda o que chegou. Com resposta, responde
/// quando o pedido estiver completo e fecha.
/// </summary>
internal sealed class Escuta : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, and Endereco reads the chosen one after Start.
    /// </summary>
    private readonly TcpListener _ouvinte = new(IPAddress.Loopback, 0);
    private readonly Task<byte[]> _recebido;
    public string Endereco => $"127.0.0.1:{((IPEndPoint)_ouvinte.LocalEndpoint).Port}";

    public Escuta(string? resposta = null, Func<string, bool>? completo = null)
    {
        _ouvinte.Start();
        // Accepts exactly one connection in the background and reads until the peer closes or the
        // reply is sent. The task's result is every byte received.
        _recebido = Task.Run(async () =>
        {
            using var c = await _ouvinte.AcceptTcpClientAsync();
            var rede = c.GetStream();
            var ms = new MemoryStream();
            var buf = new byte[4096];
            int n;
            while ((n = await rede.ReadAsync(buf)) > 0)
            {
                ms.Write(buf, 0, n);
                // Without a reply it only accumulates. With a reply and no check, the first chunk
                // triggers it; with HttpCompleto it waits until headers and body are in. Latin1
                // maps each byte to one char and back, so control bytes survive the round trip
                // unchanged.
                if (resposta is null || !(completo?.Invoke(Encoding.Latin1.GetString(ms.ToArray())) ?? true)) continue;
                await rede.WriteAsync(Encoding.Latin1.GetBytes(resposta));
                break;
            }
            return ms.ToArray();
        });
    }

    /// <summary>Um pedido HTTP chegou inteiro: cabeçalhos e o corpo do Content-Length.</summary>
    public static bool HttpCompleto(string t)
    {
        // Example: if the blank line starts at index 40 and Content-Length is 2, completion needs
        // t.Length of at least 40 + 4 + 2 = 46. Without that header the blank line alone is
        // enough.
        var fim = t.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var m = Regex.Match(t, @"Content-Length: (\d+)", RegexOptions.IgnoreCase);
        return fim >= 0 && (!m.Success || t.Length - fim - 4 >= int.Parse(m.Groups[1].Value));
    }

    /// <summary>
    /// Waits at most ten seconds for the received bytes and throws TimeoutException if no
    /// connection finished in time. Call it only after the device should have been contacted.
    /// </summary>
    public async Task<string> Texto() => Encoding.Latin1.GetString(await _recebido.WaitAsync(TimeSpan.FromSeconds(10)));
    public void Dispose() => _ouvinte.Stop();
}

public class RotasTestes(ServidorRotas servidor) : IClassFixture<ServidorRotas>
{
    /// <summary>
    /// The body is read before the status assertion so that a failure message shows the server's
    /// own text. It is parsed only after the status matched.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode esperado = HttpStatusCode.OK)
    {
        var corpo = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == esperado, $"{(int)r.StatusCode} {corpo}");
        return JsonDocument.Parse(corpo).RootElement;
    }

    /// <summary>
    /// A unique code and name on every call keep searches and lookups away from products made by
    /// other tests. estoque is the starting stock passed to Salvar.
    /// </summary>
    private static Produto NovoProduto(decimal preco, SetorPreparo setor = SetorPreparo.Nenhum, string unidade = "UN", decimal estoque = 0)
        => new ProdutoServico().Salvar(new Produto
        {
            Codigo = "R" + Guid.NewGuid().ToString("N")[..10], Nome = "ROTA " + Guid.NewGuid().ToString("N")[..8],
            Unidade = unidade, PrecoVenda = preco, Ativo = true, Setor = setor,
        }, estoque, BancoDeTeste.Admin.Id);

    [Fact]
    public async Task Login_da_sessao_com_me_e_logout()
    {
        using var http = await servidor.Entrar();
        var me = await Json(await http.GetAsync("/api/me"));
        Assert.Equal("Celular", me.GetProperty("nome").GetString());
        Assert.True(me.GetProperty("podeAlterar").GetBoolean());

        // After logout the same token gets 401, showing the session was dropped on the server and
        // not just forgotten by the client.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync("/api/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Senha_errada_e_recusada_ate_o_limite_de_tentativas()
    {
        using var http = servidor.Cliente();
        var errada = new { login = servidor.Usuario.Login, senha = "errada-123" };
        try
        {
            // Quatro falhas livres; a quinta bloqueia, e daí em diante nem a senha certa entra.
            for (var i = 0; i < 5; i++)
                Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/api/login", errada)).StatusCode);
            var certa = new { login = servidor.Usuario.Login, senha = ServidorRotas.Senha };
            Assert.Equal((HttpStatusCode)429, (await http.PostAsJsonAsync("/api/login", certa)).StatusCode);
        }
        finally { ServidorMobile.LimparFalhasLogin("127.0.0.1", servidor.Usuario.Login); }
    }

    [Fact]
    public async Task Produto_salvo_lido_e_movimentado_no_estoque()
    {
        using var http = await servidor.Entrar();
        var codigo = "M" + Guid.NewGuid().ToString("N")[..10];
        var criado = await Json(await http.PostAsJsonAsync("/api/produtos",
            new { codigo, nome = "cafe do celular", venda = 12.5m, custo = 7m }));
        var id = criado.GetProperty("id").GetInt32();
        var lido = (await Json(await http.GetAsync($"/api/produtos/{id}"))).GetProperty("produto");
        // The name was sent in lowercase and comes back in uppercase, so the route normalises
        // names on save.
        Assert.Equal("CAFE DO CELULAR", lido.GetProperty("nome").GetString());
        Assert.Equal(12.5m, lido.GetProperty("venda").GetDecimal());

        // Alterar com a versão lida passa; repetir com a mesma versão (já velha) dá 409.
        var versao = lido.GetProperty("versao").GetString();
        await Json(await http.PutAsJsonAsync($"/api/produtos/{id}", new { venda = 13m, versao }));
        await Json(await http.PutAsJsonAsync($"/api/produtos/{id}", new { venda = 14m, versao }), HttpStatusCode.Conflict);

        // An Entrada of 5 on a product created without stock leaves 5 in stock.
        var mov = await Json(await http.PostAsJsonAsync("/api/estoque",
            new { produtoId = id, tipo = "Entrada", quantidade = 5m, custo = 7m, documento = "NF1" }));
        Assert.Equal(5m, mov.GetProperty("estoque").GetDecimal());
        Assert.Contains(codigo, (await Json(await http.GetAsync($"/api/produtos?busca={codigo}"))).GetRawText());
    }

    [Fact]
    public async Task Comanda_aberta_com_item_aparece_na_cozinha()
    {
        var prato = NovoProduto(30m, SetorPreparo.Cozinha);
        using var http = await servidor.Entrar();
        // The comanda number is a random value from 1000 to 9998, since the upper bound of Next is
        // exclusive.
        var numero = Random.Shared.Next(1000, 9999).ToString();
        var pedido = await Json(await http.PostAsJsonAsync("/api/pedidos/comanda", new { tipo = "Comanda", numero }));
        var id = pedido.GetProperty("id").GetInt32();
        var itens = await Json(await http.PostAsJsonAsync($"/api/pedidos/{id}/itens",
            new { itens = new[] { new { produtoId = prato.Id, quantidade = 2m, observacao = "sem sal" } } }));
        var item = itens.GetProperty("pedido").GetProperty("itens")[0];
        // Two units at 30 give 60.
        Assert.Equal(60m, item.GetProperty("total").GetDecimal());

        var cozinha = await Json(await http.GetAsync("/api/cozinha?setor=Cozinha"));
        // Single fails if the kitchen list shows this order zero times or more than once.
        var doPedido = cozinha.EnumerateArray().Single(p => p.GetProperty("pedidoId").GetInt32() == id);
        Assert.Equal("sem sal", doPedido.GetProperty("itens")[0].GetProperty("observacao").GetString());

        var avancado = await Json(await http.PostAsync($"/api/cozinha/itens/{item.GetProperty("id").GetInt32()}/avancar", null));
        // The first advance moves a new item to EmPreparo.
        Assert.Equal("EmPreparo", avancado.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Abastecimento_registrado_pelo_frentista_fica_pendente()
    {
        var posto = new PostoServico();
        var admin = BancoDeTeste.Admin.Id;
        var gasolina = NovoProduto(6m, unidade: "L");
        // Tank and nozzle numbers are random so that repeated runs do not reuse numbers already
        // saved.
        var tanque = posto.SalvarTanque(new Tanque { Numero = Random.Shared.Next(100, 100000), ProdutoId = gasolina.Id, Capacidade = 10000m }, admin);
        var bico = posto.SalvarBico(new Bico { Numero = Random.Shared.Next(100, 100000), Bomba = 1, TanqueId = tanque.Id, EncerranteAtual = 1000m }, admin);

        using var http = await servidor.Entrar();
        var bicos = await Json(await http.GetAsync("/api/posto/bicos"));
        Assert.Contains(bicos.EnumerateArray(), b => b.GetProperty("id").GetInt32() == bico.Id && b.GetProperty("preco").GetDecimal() == 6m);

        var ab = await Json(await http.PostAsJsonAsync("/api/posto/abastecimentos",
            new { bicoId = bico.Id, modo = "valor", quantia = 60m, placa = "ABC1D23" }));
        Assert.Equal(10m, ab.GetProperty("litros").GetDecimal());
        Assert.Equal(1010m, ab.GetProperty("encerranteFinal").GetDecimal());

        var meus = await Json(await http.GetAsync("/api/posto/abastecimentos/meus"));
        Assert.Contains(meus.GetProperty("itens").EnumerateArray(), a => a.GetProperty("id").GetInt32() == ab.GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Builds a POST carrying the X-Chave header, which the sale routes use to recognise a resent
    /// request.
    /// </summary>
    private static HttpRequestMessage ComChave(string url, object corpo, string chave)
    {
        var m = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(corpo) };
        m.Headers.Add("X-Chave", chave);
        return m;
    }

    /// <summary>
    /// Every sale pays 50 in cash, so the change is 50 minus the total. totalEsperado is the total
    /// the phone computed, and the server compares it with current prices.
    /// </summary>
    private static object Venda(Produto p, decimal quantidade, decimal total) => new
    {
        itens = new[] { new { produtoId = p.Id, quantidade } }, desconto = 0m,
        pagamento = new { forma = "Dinheiro", recebido = 50m }, totalEsperado = total,
    };

    /// <summary>Serve a edição que vende pelo celular (a regra da própria rota) e fecha o caixa no fim.</summary>
    private static async Task VendendoPeloCelular(Func<Task> acao)
    {
        var antes = RotasVendaCelular.EdicaoServida;
        RotasVendaCelular.EdicaoServida = Edicao.Free;
        try { await acao(); }
        finally
        {
            RotasVendaCelular.EdicaoServida = antes;
            if (new CaixaServico().ObterAberto(Banco.Terminal) is { } caixa)
                new CaixaServico().Fechar(caixa.Id, 0m, null, BancoDeTeste.Admin.Id);
        }
    }

    [Fact]
    public async Task Venda_pelo_celular_previa_finaliza_reenvia_e_avisa_o_caixa()
    {
        var produto = NovoProduto(10m, estoque: 10m);
        using var http = await servidor.Entrar();
        var venda = Venda(produto, 3m, 30m);
        // Na edição completa a venda pelo celular não existe.
        Assert.False(RotasVendaCelular.Ligada);
        // With the sale route off, the preview answers 404.
        await Json(await http.PostAsJsonAsync("/api/venda/previa", venda), HttpStatusCode.NotFound);

        await VendendoPeloCelular(async () =>
        {
            using var eventos = await servidor.Entrar();
            // The event stream is opened before the sale so its caixa event cannot be missed. The
            // first line, ": ok", confirms the subscription.
            using var fluxo = await eventos.GetStreamAsync("/api/eventos?canais=caixa");
            using var leitor = new StreamReader(fluxo);
            Assert.Equal(": ok", await leitor.ReadLineAsync());

            var aberto = await Json(await http.SendAsync(ComChave("/api/venda/caixa/abrir", new { trocoInicial = 100m }, Guid.NewGuid().ToString())));
            Assert.NotEqual(JsonValueKind.Null, aberto.GetProperty("caixa").ValueKind);
            Assert.Equal(30m, (await Json(await http.PostAsJsonAsync("/api/venda/previa", venda))).GetProperty("total").GetDecimal());

            var chave = Guid.NewGuid().ToString();
            var resumo = await Json(await http.SendAsync(ComChave("/api/venda", venda, chave)));
            // Three units at 10 cost 30, and 50 paid leaves 20 in change.
            Assert.Equal(20m, resumo.GetProperty("troco").GetDecimal());
            var repetida = await http.SendAsync(ComChave("/api/venda", venda, chave));
            // Resending with the same key returns the identical body plus the X-Repetida header.
            // Stock of 10 − 3 = 7 shows the sale was applied only once.
            Assert.Equal(resumo.GetRawText(), (await Json(repetida)).GetRawText());
            Assert.True(repetida.Headers.Contains("X-Repetida"));
            Assert.Equal(7m, new ProdutoServico().Obter(produto.Id)!.EstoqueAtual);

            // O evento da venda chega no canal do caixa.
            var ler = Task.Run(async () =>
            {
                string? linha;
                // Skips every other line until the caixa event. A null means the stream ended,
                // which then fails the equality check.
                while ((linha = await leitor.ReadLineAsync()) != null && linha != "event: caixa") { }
                return linha;
            });
            Assert.Equal("event: caixa", await ler.WaitAsync(TimeSpan.FromSeconds(20)));
        });
    }

    [Fact]
    public async Task Venda_pelo_celular_recusa_caixa_fechado_preco_mudado_e_chave_com_outro_conteudo()
    {
        var produto = NovoProduto(10m, estoque: 10m);
        using var http = await servidor.Entrar();
        await VendendoPeloCelular(async () =>
        {
            // Before any cash session is open, the sale is refused with 409 and caixaFechado.
            var fechado = await Json(await http.SendAsync(ComChave("/api/venda", Venda(produto, 1m, 10m), Guid.NewGuid().ToString())), HttpStatusCode.Conflict);
            Assert.True(fechado.GetProperty("caixaFechado").GetBoolean());
            await Json(await http.SendAsync(ComChave("/api/venda/caixa/abrir", new { trocoInicial = 0m }, Guid.NewGuid().ToString())));

            // O preço mudou no computador depois que o celular montou a venda.
            var p = new ProdutoServico().Obter(produto.Id)!;
            p.PrecoVenda = 12m;
            new ProdutoServico().Salvar(p, 0, BancoDeTeste.Admin.Id);
            // The phone still expects 10 for one unit, so the server answers 409 with the new
            // total of 12.
            var mudou = await Json(await http.SendAsync(ComChave("/api/venda", Venda(produto, 1m, 10m), Guid.NewGuid().ToString())), HttpStatusCode.Conflict);
            Assert.Equal(12m, mudou.GetProperty("totalNovo").GetDecimal());

            var chave = Guid.NewGuid().ToString();
            await Json(await http.SendAsync(ComChave("/api/venda", Venda(produto, 1m, 12m), chave)));
            // The same key with different content (2 units, 24) gets 409. Stock of 10 − 1 = 9
            // shows that only the first sale under that key, the only one accepted, was applied.
            await Json(await http.SendAsync(ComChave("/api/venda", Venda(produto, 2m, 24m), chave)), HttpStatusCode.Conflict);
            Assert.Equal(9m, new ProdutoServico().Obter(produto.Id)!.EstoqueAtual);
        });
    }

    [Fact]
    public async Task Perfil_caixa_consulta_sem_custo_e_nao_altera_produto_nem_estoque()
    {
        var produto = NovoProduto(10m);
        using var http = await servidor.Entrar(ServidorRotas.Criar(PerfilUsuario.Caixa));
        var lido = (await Json(await http.GetAsync($"/api/produtos/{produto.Id}"))).GetProperty("produto");
        // For the Caixa profile the cost is sent as JSON null, not left out.
        Assert.Equal(JsonValueKind.Null, lido.GetProperty("custo").ValueKind);
        await Json(await http.PostAsJsonAsync("/api/produtos", new { nome = "nao pode", venda = 1m }), HttpStatusCode.Forbidden);
        await Json(await http.PostAsJsonAsync("/api/estoque", new { produtoId = produto.Id, tipo = "Entrada", quantidade = 1m }), HttpStatusCode.Forbidden);
        // Stock stays at 0, so the refused movement changed nothing.
        Assert.Equal(0m, new ProdutoServico().Obter(produto.Id)!.EstoqueAtual);
    }

    [Fact]
    public async Task Sessao_cai_com_o_usuario_desativado()
    {
        var operador = ServidorRotas.Criar(PerfilUsuario.Operador);
        using var http = await servidor.Entrar(operador);
        await Json(await http.GetAsync("/api/me"));
        operador.Ativo = false;
        new UsuarioServico().Salvar(operador, null, BancoDeTeste.Admin.Id);
        // The old token is refused right after the deactivation, so each request checks the user's
        // current state.
        await Json(await http.GetAsync("/api/me"), HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task Eventos_aceitam_cinco_fluxos_por_sessao_e_recusam_canal_desconhecido()
    {
        using var http = await servidor.Entrar();
        // An unknown channel anywhere in the list rejects the whole request with 400.
        await Json(await http.GetAsync("/api/eventos?canais=caixa,inexistente"), HttpStatusCode.BadRequest);
        var abertos = new List<HttpResponseMessage>();
        try
        {
            for (var i = 0; i < 5; i++)
            {
                // ResponseHeadersRead returns once the headers arrive, so each stream stays open
                // and five are held at the same time.
                abertos.Add(await http.GetAsync("/api/eventos?canais=caixa", HttpCompletionOption.ResponseHeadersRead));
                Assert.Equal(HttpStatusCode.OK, abertos[^1].StatusCode);
            }
            // A sixth stream gets 429 even on a different channel, so the limit counts streams per
            // session, not per channel.
            await Json(await http.GetAsync("/api/eventos?canais=pedidos"), (HttpStatusCode)429);
        }
        finally { abertos.ForEach(r => r.Dispose()); }
    }

    [Fact]
    public async Task Evento_do_dispositivo_com_token_aciona_o_rele_da_regra()
    {
        var admin = BancoDeTeste.Admin.Id;
        var servico = new DispositivoServico();
        using var equipamento = new Escuta();
        var rele = servico.Salvar(new Dispositivo
        {
            Nome = "Relé " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Rele, Conexao = ConexaoDispositivo.Tcp,
            Endereco = equipamento.Endereco, Parametros = """{"comando":"LIGA\\r\\n","formato":"Texto"}""",
        }, admin);
        var sensor = servico.Salvar(new Dispositivo
        {
            Nome = "Sensor " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Sensor, Conexao = ConexaoDispositivo.Nenhuma,
            Parametros = $$"""{"regras":[{"contem":"ocupado","dispositivoId":{{rele.Id}}}]}""",
        }, admin);
        var token = servico.GerarToken(sensor.Id, admin);

        // This client has no Bearer session. The event route is authenticated only by the X-Token
        // header.
        using var http = servidor.Cliente();
        HttpRequestMessage Evento(string t)
        {
            var m = new HttpRequestMessage(HttpMethod.Post, $"/api/dispositivos/{sensor.Id}/evento") { Content = JsonContent.Create(new { tipo = "laco", valor = "ocupado" }) };
            m.Headers.Add("X-Token", t);
            return m;
        }
        await Json(await http.SendAsync(Evento("token-errado")), HttpStatusCode.Unauthorized);
        var r = await Json(await http.SendAsync(Evento(token)));
        var acionado = r.GetProperty("acionados")[0];
        Assert.Equal(rele.Id, acionado.GetProperty("id").GetInt32());
        Assert.True(acionado.GetProperty("sucesso").GetBoolean(), acionado.GetProperty("mensagem").GetString());
        Assert.Equal("LIGA\r\n", await equipamento.Texto());
    }

    [Fact]
    public async Task Cancela_http_acionada_pelo_administrador_e_recusada_ao_operador()
    {
        // HttpCompleto makes the listener wait for the whole request, body included, before it
        // sends a fixed 200 reply whose body is "ok".
        using var cancela = new Escuta("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok", Escuta.HttpCompleto);
        var d = new DispositivoServico().Salvar(new Dispositivo
        {
            Nome = "Cancela " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Cancela, Conexao = ConexaoDispositivo.TcpHttp,
            Endereco = $"http://{cancela.Endereco}/rele/0?turn=on&quem={{usuario}}",
            Parametros = """{"metodo":"POST","corpo":"{\"motivo\":\"{motivo}\"}"}""",
        }, BancoDeTeste.Admin.Id);

        using var operador = await servidor.Entrar(ServidorRotas.Criar(PerfilUsuario.Operador));
        await Json(await operador.PostAsJsonAsync($"/api/dispositivos/{d.Id}/acionar", new { motivo = "sair" }), HttpStatusCode.Forbidden);
        using var http = await servidor.Entrar();
        var r = await Json(await http.PostAsJsonAsync($"/api/dispositivos/{d.Id}/acionar", new { motivo = "Cliente \"VIP\"" }));
        Assert.True(r.GetProperty("ok").GetBoolean());

        var pedido = await cancela.Texto();
        // {usuario} became the text "Usuário #" followed by the id, percent-encoded as UTF-8 in
        // the query string.
        Assert.StartsWith($"POST /rele/0?turn=on&quem=Usu%C3%A1rio%20%23{servidor.Usuario.Id} HTTP/1.1", pedido);
        var corpo = JsonDocument.Parse(pedido[(pedido.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4)..]).RootElement;
        // The reason containing quotes arrives escaped, so the body stays valid JSON and reads
        // back unchanged.
        Assert.Equal("Cliente \"VIP\"", corpo.GetProperty("motivo").GetString());
    }

    [Fact]
    public void So_a_rede_local_entra_no_servidor()
    {
        // A checagem da própria Seguranca: privados e loopback entram; o resto (também mapeado em IPv6) não.
        foreach (var ip in new[] { "8.8.8.8", "::ffff:200.1.2.3", "2001:4860::1", "172.32.0.1" })
            Assert.False(ServidorMobile.EhRedeLocal(IPAddress.Parse(ip)), ip);
        foreach (var ip in new[] { "172.31.255.1", "192.168.0.10", "::ffff:10.0.0.2", "fd12::1", "127.0.0.1" })
            Assert.True(ServidorMobile.EhRedeLocal(IPAddress.Parse(ip)), ip);
    }
}
