/*
 * Registers the mobile app's HTTP endpoints on the route group passed to Mapear. They cover the
 * menu lookup, opening tabs and tables, creating and editing orders, moving orders and items
 * through their statuses, and the kitchen screen. Every handler runs through Modulo, which first
 * authenticates the caller with Rotas.Autenticado and then answers 403 while the "pedidos" module
 * is off. The cancel routes go through Supervisor, which adds a permission check on top. Request
 * records are turned into service inputs by Itens and Dados, and results are shaped into anonymous
 * JSON objects by Resumo for lists and Detalhe for a single order, with dates marked as UTC.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Servidor;

/// <summary>Abertura de comandas, pedidos pelo aplicativo e acompanhamento.</summary>
internal static class RotasPedidos
{
    /// <summary>
    /// Origin value passed to each service call that changes data, as the source of the change.
    /// </summary>
    private const string Origem = "Mobile";

    /// <summary>
    /// Route templates are relative to the api group; the {id:int} and {itemId:int} constraints
    /// keep non-integer ids from matching these routes.
    /// </summary>
    public static void Mapear(RouteGroupBuilder api)
    {
        // The lambdas capture this one service instance, so every handler and every request share
        // it.
        var pedidos = new PedidoServico();

        // Cardápio do aplicativo
        api.MapGet("/cardapio", (string? busca, int? categoriaId, HttpContext ctx) =>
            Modulo(ctx, _ =>
            {
                // A missing search becomes an empty string, so the checks below can test
                // termo.Length == 0 for "no search".
                var termo = busca?.Trim() ?? "";
                // Results are capped at 300, and truncado below is true once the count reaches
                // 300. A search with exactly 300 matches is also reported as truncated.
                var itens = pedidos.Cardapio(termo, categoriaId, 300);
                // Because of short-circuit evaluation, LerEtiqueta runs only when the menu search
                // returned nothing, so etiquetaCarne stays null whenever products were found.
                PrireFen.Dados.Servicos.EtiquetaPedido? etiquetaCarne = null;
                // Nada encontrado: tenta ler o termo como etiqueta.
                if (itens.Count == 0 && (etiquetaCarne = pedidos.LerEtiqueta(termo)) is not null)
                {
                    // The empty result is replaced by the single product the label points to. The
                    // label's quantity, unit price and total are sent separately in the etiqueta
                    // field.
                    itens = [etiquetaCarne.Produto];
                }
                // Categories are sent only on the unfiltered load, with no term and no category;
                // any search or category filter sends null instead.
                var categorias = termo.Length == 0 && categoriaId is null
                    ? pedidos.CategoriasCardapio().Select(c => new { c.Id, c.Nome }).ToList()
                    : null;
                // Picks the product whose code or barcode equals the term exactly, using a
                // case-sensitive ordinal comparison. For example, a term of "789" that matches
                // several names but equals one product's CodigoBarras sets exatoId to that
                // product.
                var exato = termo.Length == 0
                    ? null
                    : itens.FirstOrDefault(p => p.Codigo == termo || p.CodigoBarras == termo);
                return Results.Ok(new
                {
                    categorias,
                    truncado = itens.Count >= 300,
                    exatoId = exato?.Id,
                    etiqueta = etiquetaCarne is null ? null : new
                    {
                        Codigo = termo,
                        ProdutoId = etiquetaCarne.Produto.Id,
                        etiquetaCarne.Quantidade,
                        etiquetaCarne.PrecoUnitario,
                        etiquetaCarne.Total,
                    },
                    produtos = itens.Select(p => new { p.Id, p.Codigo, p.CodigoBarras, p.Nome, p.Unidade,
                        Preco = p.PrecoVenda, p.CategoriaId, Categoria = p.Categoria?.Nome,
                        p.Setor, p.Pesavel }),
                });
            }));

        // Pedidos em aberto (opcionalmente só os do usuário)
        api.MapGet("/pedidos/abertos", (bool? meus, HttpContext ctx) =>
            Modulo(ctx, u =>
                Results.Ok(pedidos.ListarAbertos(null,
                    meus == true ? u.Id : null).Select(Resumo))));

        // Abrir/continuar comanda ou mesa
        api.MapPost("/pedidos/comanda", (ComandaReq req, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // Only "Mesa", in any letter case, opens a table. Anything else, including null or
                // unknown text, opens a Comanda.
                var tipo = string.Equals(req.Tipo, "Mesa", StringComparison.OrdinalIgnoreCase)
                    ? TipoPedido.Mesa : TipoPedido.Comanda;
                // Only an explicit false for Continuar calls Abrir; null or true calls
                // AbrirOuContinuar with the same type and number.
                var pedido = req.Continuar == false
                    ? pedidos.Abrir(tipo, req.Numero, u.Id, Origem, null)
                    : pedidos.AbrirOuContinuar(tipo, req.Numero, u.Id, Origem);
                // The order is reloaded by id before being shaped, and the ! assumes it can be
                // read back right after being opened.
                return Results.Ok(Detalhe(pedidos.Obter(pedido.Id)!, u));
            }));

        // Listagem com filtros
        api.MapGet("/pedidos", (string? tipo, string? situacao, string? busca, HttpContext ctx) =>
            Modulo(ctx, _ =>
            {
                // Starts from the filter for the given situation, then sets the search text and a
                // fixed 300-row limit.
                var f = FiltroPedidos.PorSituacao(situacao);
                f.Busca = busca;
                f.Limite = 300;
                if (!string.IsNullOrWhiteSpace(tipo))
                {
                    // The type is parsed case-insensitively, and Enum.TryParse also accepts
                    // numeric strings. Unparseable text throws RegraNegocioException instead of
                    // listing every type.
                    f.Tipos = new[] { Enum.TryParse(tipo, true, out TipoPedido tp)
                        ? tp : throw new RegraNegocioException("Tipo de pedido inválido.") };
                }
                return Results.Ok(pedidos.Listar(f).Select(Resumo));
            }));

        api.MapGet("/pedidos/{id:int}", (int id, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                var pedido = pedidos.Obter(id);
                // An unknown id answers 404 through Rotas.Erro instead of an empty body.
                return pedido is null
                    ? Rotas.Erro("Pedido não encontrado.", StatusCodes.Status404NotFound)
                    : Results.Ok(Detalhe(pedido, u));
            }));

        // Criar pedido pelo aplicativo (delivery, retirada, balcão)
        api.MapPost("/pedidos", (NovoPedidoReq req, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // Only Delivery, Retirada and Balcao can be created on this route, while Mesa and
                // Comanda are opened through /pedidos/comanda. A numeric string parses too, but it
                // passes only if its value is one of these three.
                if (!Enum.TryParse(req.Tipo, true, out TipoPedido tipo) || tipo is
                    not (TipoPedido.Delivery or TipoPedido.Retirada or TipoPedido.Balcao))
                {
                    throw new RegraNegocioException("Tipo de pedido inválido (use Delivery, Retirada ou Balcao).");
                }
                // Dados and Itens validate the request before the service runs; an empty item list
                // throws here.
                var pedido = pedidos.Criar(tipo, Dados(req.Dados), Itens(req.Itens), u.Id, Origem);
                return Results.Ok(Detalhe(pedido, u));
            }));

        api.MapPut("/pedidos/{id:int}/dados", (int id, DadosReq req, HttpContext ctx) =>
            Modulo(ctx, u => Results.Ok(Detalhe(
                pedidos.AtualizarDados(id, Dados(req), u.Id, Origem), u))));

        api.MapPost("/pedidos/{id:int}/itens", (int id, ItensReq req, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // The service result supplies only the warnings, and the order itself is reloaded
                // by id so the response shows all items after the addition.
                var r = pedidos.AdicionarItens(id, Itens(req.Itens), u.Id, Origem);
                return Results.Ok(new { pedido = Detalhe(pedidos.Obter(id)!, u), avisos = r.Avisos });
            }));

        api.MapPost("/pedidos/itens/{itemId:int}/avancar", (int itemId, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // Returns the whole parent order, unlike the kitchen route for the same action,
                // which returns only the item's id and status.
                var i = pedidos.AvancarItem(itemId, u.Id, Origem);
                return Results.Ok(Detalhe(pedidos.Obter(i.PedidoId)!, u));
            }));

        api.MapPost("/pedidos/itens/{itemId:int}/cancelar", (int itemId, MotivoReq req, HttpContext ctx) =>
            Supervisor(ctx, u =>
            {
                // The caller already passed the supervisor check, so its id fills both user
                // arguments; success answers 204 with no body.
                pedidos.CancelarItem(itemId, req.Motivo, u.Id, u.Id, Origem);
                return Results.NoContent();
            }));

        api.MapPost("/pedidos/{id:int}/avancar", (int id, EntregadorReq? req, HttpContext ctx) =>
            Modulo(ctx, u => Results.Ok(Detalhe(pedidos.Avancar(id, u.Id, req?.Entregador, Origem), u))));

        api.MapPost("/pedidos/{id:int}/status", (int id, StatusReq req, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // The status is matched by enum name in any letter case, or by a numeric string;
                // other text is rejected before reaching the service.
                if (!Enum.TryParse(req.Status, true, out StatusPedido status))
                {
                    throw new RegraNegocioException("Status inválido.");
                }
                return Results.Ok(Detalhe(pedidos.AlterarStatus(id, status, u.Id,
                    req.Entregador, Origem), u));
            }));

        api.MapPost("/pedidos/{id:int}/entregador", (int id, EntregadorReq req, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                pedidos.DefinirEntregador(id, req.Entregador, u.Id, Origem);
                return Results.Ok(Detalhe(pedidos.Obter(id)!, u));
            }));

        api.MapPost("/pedidos/{id:int}/cancelar", (int id, MotivoReq req, HttpContext ctx) =>
            Supervisor(ctx, u =>
            {
                // Same shape as item cancellation: the caller's id fills both user arguments, and
                // the route answers 204.
                pedidos.Cancelar(id, req.Motivo, u.Id, u.Id, Origem);
                return Results.NoContent();
            }));

        // Clientes já cadastrados, pelo telefone
        api.MapGet("/pedidos/clientes", (string telefone, HttpContext ctx) =>
            Modulo(ctx, _ => Results.Ok(
                pedidos.BuscarClientesPorTelefone(telefone).Select(c => new
                {
                    c.Id, c.Nome, c.Telefone, c.Endereco, c.Bairro,
                }))));

        // Resumo do painel
        api.MapGet("/pedidos/resumo", (HttpContext ctx) =>
            Modulo(ctx, _ => Results.Ok(pedidos.ResumoPainel())));

        // Tela da cozinha: itens a preparar, agrupados por pedido
        api.MapGet("/cozinha", (string? setor, HttpContext ctx) =>
            Modulo(ctx, _ =>
            {
                // A missing or unknown sector, or Nenhum, becomes null, and null is passed to
                // Cozinha. For example, setor=Nenhum sends null rather than filtering by Nenhum.
                var s = Enum.TryParse<SetorPreparo>(setor, true, out var se) && se != SetorPreparo.Nenhum
                    ? se : (SetorPreparo?)null;
                // Items are grouped per order, and each group takes its order header from the
                // first item's Pedido, which the ! assumes is loaded. Desde is the oldest item's
                // creation time, groups are sorted oldest first, and Pago is true only when the
                // order is Finalizado.
                return Results.Ok(pedidos.Cozinha(s)
                    .GroupBy(i => i.PedidoId)
                    .Select(g =>
                    {
                        var pedido = g.First().Pedido!;
                        return new
                        {
                            PedidoId = g.Key,
                            Rotulo = PedidoTexto.Rotulo(pedido),
                            pedido.Tipo,
                            Cliente = pedido.ClienteNome,
                            pedido.Observacao,
                            Desde = Utc(g.Min(i => i.CriadoEm)),
                            Pago = pedido.Status == StatusPedido.Finalizado,
                            Itens = g.Select(i => new
                            {
                                i.Id,
                                i.Descricao,
                                i.Quantidade,
                                i.Observacao,
                                i.Status,
                                i.Setor,
                                CriadoEm = Utc(i.CriadoEm),
                            }),
                        };
                    })
                    .OrderBy(x => x.Desde));
            }));

        // Answers only the item's id and new status, so the kitchen screen does not receive the
        // whole order.
        api.MapPost("/cozinha/itens/{itemId:int}/avancar", (int itemId, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                var i = pedidos.AvancarItem(itemId, u.Id, Origem);
                return Results.Ok(new { i.Id, i.Status });
            }));

        api.MapPost("/cozinha/itens/{itemId:int}/voltar", (int itemId, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // Mirrors the advance route above, sending the item back through VoltarItem and
                // answering its id and new status.
                var i = pedidos.VoltarItem(itemId, u.Id, Origem);
                return Results.Ok(new { i.Id, i.Status });
            }));

        // Marca como prontos os itens do pedido (opcionalmente só os de um setor)
        api.MapPost("/cozinha/pedidos/{id:int}/pronto", (int id, string? setor, HttpContext ctx) =>
            Modulo(ctx, u =>
            {
                // Uses the same sector rule as the kitchen list, and a null sector is passed on.
                // The answer carries whatever MarcarProntos returns as alterados.
                var s = Enum.TryParse<SetorPreparo>(setor, true, out var se) && se != SetorPreparo.Nenhum
                    ? se : (SetorPreparo?)null;
                return Results.Ok(new { alterados = pedidos.MarcarProntos(id, s, u.Id, Origem) });
            }));
    }

    /// <summary>
    /// Authentication comes first, then the module switch, which is read again on every request.
    /// AvisoModulo.Texto receives the module key and a default message for the 403 answer.
    /// </summary>
    private static IResult Modulo(HttpContext ctx, Func<Usuario, IResult> acao) =>
        Rotas.Autenticado(ctx, u => Modulos.Ativo("pedidos")
            ? acao(u)
            : Rotas.Erro(AvisoModulo.Texto("pedidos",
                "O módulo \"Comandas, mesas e delivery\" está desligado. Peça ao administrador para ligá-lo em Módulos, no computador."),
                StatusCodes.Status403Forbidden));

    /// <summary>Cancelamentos: só supervisor ou administrador.</summary>
    private static IResult Supervisor(HttpContext ctx, Func<Usuario, IResult> acao) =>
        Modulo(ctx, u => u.PodeAutorizar || u.EhAdministrador
            ? acao(u)
            : Rotas.Erro("Cancelamento só pode ser feito por um supervisor. Peça a ele para cancelar pelo celular dele ou no caixa.",
                StatusCodes.Status403Forbidden));

    // Datas gravadas em UTC voltam sem tipo: marca como UTC para a serialização
    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);
    /// <summary>
    /// The nullable overload keeps null as null and otherwise marks the value as UTC.
    /// </summary>
    private static DateTime? Utc(DateTime? d) => d is null ? null : Utc(d.Value);

    /// <summary>
    /// Throws on a null or empty list. Each item keeps its product, quantity and note; a blank
    /// label becomes null and any other label is trimmed.
    /// </summary>
    private static List<ItemPedidoNovo> Itens(List<ItemReq>? itens)
    {
        if (itens is null || itens.Count == 0)
        {
            throw new RegraNegocioException("Adicione ao menos um item.");
        }
        return itens.Select(i => new ItemPedidoNovo(i.ProdutoId, i.Quantidade, i.Observacao,
                string.IsNullOrWhiteSpace(i.Etiqueta) ? null : i.Etiqueta.Trim()))
            .ToList();
    }

    private static DadosPedido Dados(DadosReq? d)
    {
        // A missing block becomes an all-null request, so creation works without customer data and
        // TaxaEntrega falls back to 0.
        d ??= new DadosReq(null, null, null, null, null, null, null, null, null, null, null);
        FormaPagamento? forma = null;
        if (!string.IsNullOrWhiteSpace(d.FormaPrevista))
        {
            // Dinheiro and Outro parse as valid enum values but are still rejected as the expected
            // payment form. A blank value skips the check and leaves the form null.
            if (!Enum.TryParse(d.FormaPrevista, true, out FormaPagamento f)
                || f is FormaPagamento.Dinheiro or FormaPagamento.Outro)
            {
                throw new RegraNegocioException("Forma de pagamento inválida.");
            }
            forma = f;
        }
        return new DadosPedido
        {
            ClienteId = d.ClienteId, ClienteNome = d.ClienteNome, Telefone = d.Telefone,
            Endereco = d.Endereco, Bairro = d.Bairro, Referencia = d.Referencia,
            TaxaEntrega = d.TaxaEntrega ?? 0, TrocoPara = d.TrocoPara,
            FormaPrevista = forma, PrevisaoMinutos = d.PrevisaoMinutos,
            Observacao = d.Observacao,
        };
    }

    /// <summary>
    /// Item counts: Itens excludes cancelled items, Pendentes counts Pendente and EmPreparo, and
    /// Prontos counts PedidoPronto only when the sector is not Nenhum. For example, one cancelled
    /// item, one EmPreparo item and one PedidoPronto item in sector Nenhum give Itens 2, Pendentes
    /// 1 and Prontos 0.
    /// </summary>
    private static object Resumo(Pedido p) => new
    {
        p.Id, p.Tipo, p.Status,
        Etapa = PedidoServico.EtapaPago(p), StatusTexto = PedidoTexto.Situacao(p),
        Rotulo = PedidoTexto.Rotulo(p), p.Identificador, p.Senha, Cliente = p.ClienteNome,
        p.Telefone, p.Endereco, p.Bairro,
        p.Referencia, p.Entregador,
        p.Total, p.TaxaEntrega,
        Itens = p.Itens.Count(i => i.Status != StatusItemPedido.Cancelado),
        Pendentes = p.Itens.Count(i => i.Status is StatusItemPedido.Pendente or StatusItemPedido.EmPreparo),
        Prontos = p.Itens.Count(i => i.Status == StatusItemPedido.PedidoPronto
            && i.Setor != SetorPreparo.Nenhum),
        CriadoEm = Utc(p.CriadoEm), PrevisaoEm = Utc(p.PrevisaoEm),
        p.FormaPagamentoPrevista, p.TrocoPara,
    };

    private static object Detalhe(Pedido p, Usuario u)
    {
        // The next status is computed once and feeds both Proximo and ProximoTexto, which stays
        // null when there is no next status.
        var proximo = PedidoServico.ProximoStatus(p);
        // PodeCancelar repeats Supervisor's permission test and also requires the order to be
        // open. Itens lists every item, cancelled ones included, each with its own status text.
        return new
        {
            p.Id, p.Tipo, p.Status,
            Etapa = PedidoServico.EtapaPago(p), StatusTexto = PedidoTexto.Situacao(p),
            Rotulo = PedidoTexto.Rotulo(p), p.Identificador, p.Senha, Cliente = p.ClienteNome,
            p.ClienteId, p.Telefone, p.Endereco, p.Bairro,
            p.Referencia, p.Entregador, p.Observacao, p.Origem,
            p.TaxaEntrega, p.Desconto, p.TrocoPara,
            p.FormaPagamentoPrevista,
            FormaTexto = p.FormaPagamentoPrevista is { } fp
                ? FormaPagamentoTexto.Nome(fp) : null,
            Subtotal = p.TotalItens, p.Total,
            CriadoEm = Utc(p.CriadoEm), PrevisaoEm = Utc(p.PrevisaoEm),
            Editavel = p.EmAberto, Proximo = proximo,
            ProximoTexto = proximo is { } ps
                ? PedidoTexto.Status(ps) : null,
            PodeCancelar = p.EmAberto && (u.PodeAutorizar || u.EhAdministrador),
            Itens = p.Itens.Select(i => new
            {
                i.Id, i.ProdutoId, i.Descricao, i.Quantidade, i.Unidade, i.PrecoUnitario,
                i.Total, i.Observacao, i.Status,
                StatusTexto = PedidoTexto.StatusItem(i.Status), i.Setor,
                CriadoEm = Utc(i.CriadoEm),
            }),
        };
    }

    /// <summary>
    /// Numero is the only field that is not nullable; Tipo and Continuar fall back as described in
    /// the comanda route.
    /// </summary>
    public record ComandaReq(string? Tipo, string Numero, bool? Continuar);
    /// <summary>
    /// Etiqueta defaults to null, so clients can leave it out of the JSON.
    /// </summary>
    public record ItemReq(int ProdutoId, decimal Quantidade, string? Observacao,
        string? Etiqueta = null);
    public record ItensReq(List<ItemReq>? Itens);
    public record MotivoReq(string? Motivo);
    public record EntregadorReq(string? Entregador);
    public record StatusReq(string? Status, string? Entregador);
    /// <summary>
    /// Every field is nullable, which lets Dados build an empty request when the block is missing.
    /// </summary>
    public record DadosReq(int? ClienteId, string? ClienteNome, string? Telefone,
        string? Endereco, string? Bairro, string? Referencia, decimal? TaxaEntrega,
        decimal? TrocoPara, string? FormaPrevista, int? PrevisaoMinutos, string? Observacao);
    /// <summary>
    /// Tipo, Dados and Itens are each checked by the create route and its helpers before the
    /// service is called.
    /// </summary>
    public record NovoPedidoReq(string? Tipo, DadosReq? Dados, List<ItemReq>? Itens);
}
