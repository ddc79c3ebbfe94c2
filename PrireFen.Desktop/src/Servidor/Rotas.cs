/*
 * Maps the mobile server's HTTP surface. Embedded pages and assets are served through Recurso,
 * which swaps in the served edition's name in text files. Everything under /api goes first to the
 * route classes, then to the session, app-menu and barcode endpoints defined here. Handlers pass
 * through Autenticado or AutenticadoGestao, which resolve the session user, return 401 when there
 * is none, turn RegraNegocioException into a 400 JSON error and send any other exception to
 * RegistroErros. ComCorpoMaximo attaches a per-endpoint body-size limit.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;

namespace PrireFen.Desktop.Servidor;

internal static class Rotas
{
    /// <summary>
    /// Byte counts: 64 * 1024 = 65,536 and 6 * 1024 * 1024 = 6,291,456.
    /// </summary>
    internal const int CorpoPadrao = 64 * 1024;
    internal const int CorpoFoto = 6 * 1024 * 1024;

    /// <summary>
    /// Only the Caixa profile is denied cost visibility; /me reports this as verCusto.
    /// </summary>
    internal static bool VerCusto(PrireFen.Dominio.Usuario u) => !u.EhCaixa;

    public static void Mapear(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/", () => Recurso("mobile.index.html", "text/html; charset=utf-8"));
        app.MapGet("/icone.png", () => Recurso("mobile.icon.png", "image/png"));
        app.MapGet("/manifest.webmanifest", () => Microsoft.AspNetCore.Http.Results.Json(new
        {
            name = RotasVendaCelular.EdicaoServida.Nome,
            short_name = RotasVendaCelular.EdicaoServida.Gratuita ? "Obveria Free" : "Obveria",
            start_url = "/",
            display = "standalone",
            background_color = "#F3F5F7",
            theme_color = "#15803D",
            icons = new[] { new { src = "/icone.png", sizes = "192x192", type = "image/png" } }
        }, contentType: "application/manifest+json"));

        // Páginas e componentes dos apps: só nomes simples, sem caminho.
        app.MapGet("/app/{nome}", (string nome) =>
            System.Text.RegularExpressions.Regex.IsMatch(nome, "^[a-z0-9-]{1,30}$")
                ? Recurso("mobile." + nome + ".html", "text/html; charset=utf-8")
                : Microsoft.AspNetCore.Http.Results.NotFound());
        // Asset names are limited to 1–30 lowercase letters, digits or hyphens plus .js or .css,
        // so "../a.js" or "App.js" gets 404 before any resource lookup.
        app.MapGet("/app/assets/{arquivo}", (string arquivo) =>
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(arquivo, @"^[a-z0-9-]{1,30}\.(js|css)$"))
                return Microsoft.AspNetCore.Http.Results.NotFound();
            // Because the pattern only admits .js or .css, any name not ending in .js is served as
            // CSS.
            return Recurso("mobile." + arquivo,
                arquivo.EndsWith(".js", StringComparison.Ordinal) ? "text/javascript; charset=utf-8"
                    : "text/css; charset=utf-8");
        });

        // Every route registered on this group, including those of the Rotas* classes, is prefixed
        // with /api.
        var api = app.MapGroup("/api");

        RotasProdutos.Mapear(api);
        RotasEstoque.Mapear(api);
        RotasLoja.Mapear(api);
        RotasPrecos.Mapear(api);
        RotasPedidos.Mapear(api);
        RotasSalao.Mapear(api);
        RotasQr.Mapear(api);
        RotasTelaCliente.Mapear(api);
        RotasVendedor.Mapear(api);
        RotasOs.Mapear(api);
        RotasAgenda.Mapear(api);
        RotasEntregas.Mapear(api);
        RotasPosto.Mapear(api);
        RotasDispositivos.Mapear(api);
        RotasGestor.Mapear(api);
        RotasPareamento.Mapear(api);
        RotasEventos.Mapear(api);
        RotasVendaCelular.Mapear(api);

        // ---------- sessão ----------
        api.MapPost("/login", (LoginReq req, Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            // Remote IP and login together key the lockout counters, so blocking is per origin and
            // login pair.
            var origem = ServidorMobile.ChaveOrigem(ctx.Connection.RemoteIpAddress);
            // 429 ANTES de bater no banco.
            if (ServidorMobile.BloqueioLogin(origem, req.Login) is { } espera)
                return Erro($"Muitas tentativas. Aguarde {Math.Ceiling(espera.TotalMinutes)} minuto(s).", 429);
            // Autenticar signals a failed login by throwing RegraNegocioException, and a null
            // login or password is passed as an empty string.
            try
            {
                var u = new PrireFen.Dados.Servicos.UsuarioServico().Autenticar(req.Login ?? "", req.Senha ?? "", true);
                // Failure counters are cleared only after a successful authentication, and the
                // session token is returned with the user's name and profile.
                ServidorMobile.LimparFalhasLogin(origem, req.Login);
                var token = ServidorMobile.CriarSessao(u.Id);
                return Microsoft.AspNetCore.Http.Results.Ok(new { token, nome = u.Nome, perfil = u.PerfilTexto });
            }
            catch (PrireFen.Dominio.RegraNegocioException ex) when (PrireFen.Dados.VigiaBanco.Estado != PrireFen.Dados.EstadoBanco.Normal)
            {
                // 503 (e não 401): o banco está fora, não é senha errada.
                return Erro(ex.Message, 503);
            }
            catch (PrireFen.Dominio.RegraNegocioException ex)
            {
                // The audit entry is written only when RegistrarFalhaLogin returns true, not for
                // every wrong password.
                if (ServidorMobile.RegistrarFalhaLogin(origem, req.Login))
                {
                    // The login is trimmed and cut to 60 characters for the audit text, so a
                    // 75-character login keeps only its first 60.
                    var alvo = (req.Login ?? "").Trim();
                    PrireFen.Dados.Servicos.Auditoria.Registrar(null, "Login mobile bloqueado",
                        $"Muitas senhas erradas para \"{(alvo.Length > 60 ? alvo[..60] : alvo)}\" · origem {origem}", "Mobile");
                }
                // Ordinary wrong credentials fall here, since the previous catch already took the
                // case where the database is not Normal.
                return Erro(ex.Message, 401);
            }
        });

        // The token is whatever follows the 7-character "Bearer " prefix, trimmed; any other
        // header still gets 204, so logout never fails.
        api.MapPost("/logout", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer "))
                ServidorMobile.EncerrarSessao(auth[7..].Trim());
            return Microsoft.AspNetCore.Http.Results.NoContent();
        });

        // inicio is "vender" only when simple mode is on and the user may sell; otherwise it is
        // null.
        api.MapGet("/me", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            Autenticado(ctx, u =>
            {
                var empresa = new PrireFen.Dados.Servicos.ConfiguracaoServico().Obter("empresa.nome");
                var modoSimples = RotasVendaCelular.ModoSimples();
                // Selling requires both the mobile sale feature to be on and the venda.usar
                // permission.
                var podeVender = RotasVendaCelular.Ligada && PrireFen.Dados.Servicos.Permissao.Pode(u, "venda.usar");
                return Microsoft.AspNetCore.Http.Results.Ok(new
                {
                    nome = u.Nome, perfil = u.PerfilTexto, empresa,
                    podeAutorizar = PrireFen.Dados.Servicos.Supervisor.Pode(u),
                    podeAlterar = !u.EhCaixa,
                    verCusto = VerCusto(u),
                    produto = RotasVendaCelular.EdicaoServida.Nome,
                    simples = modoSimples,
                    podeVender,
                    inicio = modoSimples && podeVender ? "vender" : null
                });
            }));

        // ---------- apps ----------
        // O menu filtra pelas permissões do usuário.
        api.MapGet("/apps", (Microsoft.AspNetCore.Http.HttpContext ctx) =>
            Autenticado(ctx, u => Microsoft.AspNetCore.Http.Results.Ok(
                AppsMobile.Permitidos(u, RotasVendaCelular.EdicaoServida)
                    .Select(a => new { a.Nome, Url = "/app/" + a.Nome,
                                        a.Titulo, a.Descricao, a.Icone }))));

        // ---- código de barras (visão) ----
        ComCorpoMaximo(api.MapPost("/codigo-barras", async (Microsoft.AspNetCore.Http.HttpContext ctx) =>
        {
            // The session is checked before the body is read, so an expired session never uploads
            // the image.
            if (ServidorMobile.UsuarioDaRequisicao(ctx) == null) return Erro("Sessão expirada. Entre novamente.", 401);
            // The whole body is buffered in memory; the 8 MiB limit attached below (8,388,608
            // bytes) caps it.
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            // A null result means nothing could be decoded and becomes a 422 with capture advice.
            var codigo = LeitorCodigoBarras.Ler(ms.ToArray());
            return codigo == null
                ? Erro("Não consegui ler o código. Aproxime, com boa luz e o código inteiro na foto.", 422)
                : Microsoft.AspNetCore.Http.Results.Ok(new { codigo });
        }), 8 * 1024 * 1024);
    }

    public record LoginReq(string Login, string Senha);

    /// <summary>
    /// Adds IRequestSizeLimitMetadata to the endpoint, which ASP.NET Core reads to cap that route's
    /// request body, and returns the same builder for chaining.
    /// </summary>
    internal static T ComCorpoMaximo<T>(this T rota, long bytes) where T : Microsoft.AspNetCore.Builder.IEndpointConventionBuilder
        => rota.WithMetadata(new LimiteCorpo(bytes));

    private sealed record LimiteCorpo(long? MaxRequestBodySize) : Microsoft.AspNetCore.Http.Metadata.IRequestSizeLimitMetadata;

    // ---------- helpers ----------
    internal static Microsoft.AspNetCore.Http.IResult AutenticadoGestao(Microsoft.AspNetCore.Http.HttpContext ctx,
        Func<PrireFen.Dominio.Usuario, Microsoft.AspNetCore.Http.IResult> acao)
        => Autenticado(ctx, u => u.EhCaixa ? Erro("O perfil Caixa só pode consultar pelo celular.", 403) : acao(u));

    /// <summary>
    /// Resolves the user from the request; a null user stops here with 401 and the action never
    /// runs.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult Autenticado(Microsoft.AspNetCore.Http.HttpContext ctx,
        Func<PrireFen.Dominio.Usuario, Microsoft.AspNetCore.Http.IResult> acao)
    {
        var u = ServidorMobile.UsuarioDaRequisicao(ctx);
        if (u == null) return Erro("Sessão expirada. Entre novamente.", 401);
        // Business-rule failures become 400 with their own message; anything else is logged and
        // answered by RegistroErros.Resposta.
        try { return acao(u); }
        catch (PrireFen.Dominio.RegraNegocioException ex) { return Erro(ex.Message, 400); }
        // Qualquer outra falha que escape de uma rota vai pro registro de erros.
        catch (Exception ex) { return RegistroErros.Resposta(ctx, u, ex); }
    }

    /// <summary>
    /// Every error response is JSON of the form {"erro": msg}, with 400 as the default status.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult Erro(string msg, int status = 400)
        => Microsoft.AspNetCore.Http.Results.Json(new { erro = msg }, statusCode: status);

    /// <summary>
    /// Loads an embedded resource by manifest name (always "mobile." plus a file name here),
    /// returning 404 when it is absent.
    /// </summary>
    internal static Microsoft.AspNetCore.Http.IResult Recurso(string nome, string tipo)
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(nome);
        if (s == null) return Microsoft.AspNetCore.Http.Results.NotFound();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var edicao = RotasVendaCelular.EdicaoServida.Nome;
        // Fora da edição Completa, o nome dela nos textos vira o da edição servida, salvo quando já seguido de " Free".
        if (edicao != PrireFen.Dominio.Edicao.Completa.Nome && tipo.StartsWith("text/", StringComparison.Ordinal))
        {
            // The negative lookahead spares occurrences followed by " Free": if the Completa name
            // is N, "N" becomes the served edition's name but "N Free" stays as written.
            var texto = System.Text.RegularExpressions.Regex.Replace(
                System.Text.Encoding.UTF8.GetString(ms.ToArray()),
                System.Text.RegularExpressions.Regex.Escape(PrireFen.Dominio.Edicao.Completa.Nome) + "(?! Free)", edicao);
            return Microsoft.AspNetCore.Http.Results.Bytes(System.Text.Encoding.UTF8.GetBytes(texto), tipo);
        }
        return Microsoft.AspNetCore.Http.Results.Bytes(ms.ToArray(), tipo);
    }
}
