using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Servidor;

/// <summary>
/// Controle de estoque avançado para a tela mobile: movimentar saldo,
/// contagem de inventário com código de barras, validade e baixa de vencidos. Liga e
/// desliga pelo módulo <c>estoque_avancado</c>.
/// </summary>
internal static class RotasEstoque
{
    /// <summary>
    /// Blank input means the date was not given and returns null. Anything else must be exactly
    /// yyyy-MM-dd, so a month without a leading zero is refused with the field's name.
    /// </summary>
    private static DateOnly? Data(string? texto, string campo)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        return DateOnly.TryParseExact(texto.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : throw new RegraNegocioException($"Data de {campo} inválida.");
    }

    /// <summary>
    /// The module flag is read on every request. When it is off the action never runs and the
    /// caller gets 403.
    /// </summary>
    private static IResult ComModulo(Func<IResult> acao)
    {
        return Modulos.Ativo("estoque_avancado")
            ? acao()
            : Rotas.Erro(AvisoModulo.Texto("estoque_avancado", "O módulo Estoque avançado está desativado. Ative em Configurações › Módulos no computador."), 403);
    }

    /// <summary>Marca o instante como UTC (o banco grava em UTC; sem o "Z" o celular lê como hora de Brasília).</summary>
    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);
    /// <summary>
    /// A null instant stays null instead of being given a kind.
    /// </summary>
    private static DateTime? Utc(DateTime? d) => d is null ? null : Utc(d.Value);

    // ---------- Inventário ----------

    private static object Dto(InventarioResumo i, bool verCusto) => new
    {
        i.Id, i.Descricao, Status = i.StatusTexto, i.Aberto, i.Escopo,
        CriadoEm = Utc(i.CriadoEm), FinalizadoEm = Utc(i.FinalizadoEm),
        i.Usuario, i.Total, i.Contados, i.Pendentes, i.Divergentes, i.Progresso,
        ValorSobras = verCusto ? i.ValorSobras : (decimal?)null,
        ValorFaltas = verCusto ? i.ValorFaltas : (decimal?)null,
    };

    /// <summary>
    /// An item whose Id is 0 is reported as not on the inventory's list.
    /// </summary>
    private static object Dto(ItemInventarioInfo i) => new
    {
        i.Id, i.ProdutoId, i.Codigo, i.CodigoBarras, i.Produto, i.Unidade,
        i.SaldoSistema, i.Contado, i.Diferenca, ContadoEm = Utc(i.ContadoEm), i.Usuario, i.Situacao, NaLista = i.Id != 0,
    };

    // ---------- Lotes e validade ----------

    private static object Dto(LoteInfo l, bool verCusto) => new
    {
        l.Id, l.ProdutoId, l.Codigo, l.Produto, l.Unidade, l.Numero,
        Validade = l.Validade?.ToString("yyyy-MM-dd"), Fabricacao = l.Fabricacao?.ToString("yyyy-MM-dd"), l.Quantidade,
        CustoUnitario = verCusto ? l.CustoUnitario : (decimal?)null, ValorCusto = verCusto ? l.ValorCusto : (decimal?)null,
        l.DiasParaVencer, l.Nivel, l.Situacao,
    };

    // ---------- Perdas e desvios ----------

    private static object Dto(PerdaInfo p, bool verCusto) => new
    {
        p.Id, Data = Utc(p.Data), p.ProdutoId, p.Codigo, p.Produto, p.Unidade, Motivo = p.Motivo.ToString(), p.MotivoTexto,
        p.Quantidade, Valor = verCusto ? p.Valor : (decimal?)null, p.Lote, p.Usuario, p.Observacao,
    };

    private static object Dto(ResumoValidade r, bool verCusto) => new
    {
        r.Dias, r.Vencidos, ValorVencidos = verCusto ? r.ValorVencidos : (decimal?)null,
        r.Vencendo, ValorVencendo = verCusto ? r.ValorVencendo : (decimal?)null,
    };

    /// <summary>
    /// One service instance is created here and shared by every route for as long as the mapping
    /// lives.
    /// </summary>
    public static void Mapear(RouteGroupBuilder api)
    {
        var svc = new ControleEstoqueServico();

        // ---------- Situação dos módulos do controle de estoque ----------
        api.MapGet("/validade/modulos", (HttpContext ctx) => Rotas.Autenticado(ctx, u => Results.Ok(new
        {
            estoqueAvancado = Modulos.Ativo("estoque_avancado"),
            pedidos = Modulos.Ativo("pedidos"),
            posto = Modulos.Ativo("posto"),
            podeAlterar = !u.EhCaixa,
            verCusto = Rotas.VerCusto(u),
        })));

        // ---------- Movimentar estoque (entrada, saída, sobra, perda, devolução, valor) ----------
        // Tudo vira movimento, entrada pela rede passa pelo mesmo caminho da balcão.
        api.MapPost("/estoque", (MovimentoReq req, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u =>
            {
                // JSON binding accepts any integer for an enum, so undefined values are rejected
                // before stock moves.
                if (!Enum.IsDefined(req.Tipo)) throw new RegraNegocioException("Tipo de movimento inválido.");
                // Lot-controlled products are refused here only while the module is on. With it
                // off, a plain entry still goes through for them.
                if (req.Tipo == TipoMovimento.Entrada && Modulos.Ativo("estoque_avancado"))
                {
                    var produtoEntrada = new ProdutoServico().Obter(req.ProdutoId);
                    // A product that Obter does not return as an object skips this check and goes
                    // on to Movimentar.
                    if (produtoEntrada is { ControlaLote: true })
                        throw new RegraNegocioException("Este produto controla lote: use a entrada com lote (POST /api/lotes/entrada) informando lote e validade.");
                }
                // Cost applies only to entries. A cost sent with any other type is dropped.
                decimal? custo = req.Tipo == TipoMovimento.Entrada ? req.Custo : null;
                new EstoqueServico().Movimentar(req.ProdutoId, req.Tipo, req.Quantidade, custo,
                    req.Documento, req.Observacao, u.Id, "Mobile");
                // The product is read again after the movement so the response carries the new
                // balance.
                return Results.Ok(RotasProdutos.Dto(new ProdutoServico().Obter(req.ProdutoId), Rotas.VerCusto(u)));
            }));

        // ---------- Inventário ----------

        api.MapGet("/inventarios", (HttpContext ctx) => Rotas.Autenticado(ctx, u => ComModulo(() =>
            Results.Ok(svc.ListarInventarios(false, 200).Select(i => Dto(i, Rotas.VerCusto(u))))
        )));

        api.MapGet("/inventarios/{id:int}", (int id, HttpContext ctx) => Rotas.Autenticado(ctx, u => ComModulo(() =>
            Results.Ok(new
            {
                inventario = Dto(svc.ObterInventario(id), Rotas.VerCusto(u)),
                recentes = svc.UltimasContagens(id, 15).Select(Dto),
            }))));

        // Busca de produto por código de barras ou nome, igual ao PDV, marcando
        // o que já foi contado nesse inventário.
        api.MapGet("/inventarios/{id:int}/buscar", (int id, string termo, HttpContext ctx) => Rotas.Autenticado(ctx, _ => ComModulo(() =>
        {
            // Blank terms get a message here instead of reaching the search.
            if (string.IsNullOrWhiteSpace(termo)) return Rotas.Erro("Informe o código ou o nome do produto.");
            return Results.Ok(svc.LocalizarParaContagem(id, termo, 30).Select(Dto));
        })));

        // Pendentes do inventário.
        api.MapGet("/inventarios/{id:int}/pendentes", (int id, string? busca, HttpContext ctx) => Rotas.Autenticado(ctx, _ => ComModulo(() =>
            Results.Ok(svc.ListarItens(id, FiltroItensInventario.Pendentes, busca, 50).Select(Dto)))));

        // Registra a contagem de um produto. O coletor manda o código e o app localiza.
        api.MapPost("/inventarios/{id:int}/contagem", (int id, ContagemReq req, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u => ComModulo(() =>
            {
                // Quantity is nullable so a missing value is refused instead of being recorded as
                // a count of 0. An explicit 0 is accepted.
                if (req.Quantidade is not { } quantidade)
                    return Rotas.Erro("Informe a quantidade contada.");
                int produtoId;
                // An id, when sent, wins over the code, and the code is then never looked up.
                if (req.ProdutoId is { } direto) produtoId = direto;
                else
                {
                    if (string.IsNullOrWhiteSpace(req.Codigo)) return Rotas.Erro("Informe o produto.");
                    // Asking for two results is enough to tell one match from many. An ambiguous
                    // code is refused rather than counting the first hit.
                    var achados = svc.LocalizarParaContagem(id, req.Codigo, 2);
                    if (achados.Count != 1)
                        return Rotas.Erro(achados.Count == 0 ? "Produto não encontrado." : "Mais de um produto encontrado. Escolha na lista.");
                    produtoId = achados[0].ProdutoId;
                }
                // Somar defaults to false when the collector leaves it out.
                var item = svc.Contar(id, produtoId, quantidade, req.Somar ?? false, u.Id, "Mobile");
                // The inventory summary is returned again so the app's counters match after each
                // count.
                return Results.Ok(new { item = Dto(item), inventario = Dto(svc.ObterInventario(id), Rotas.VerCusto(u)) });
            })));

        // Desfazer o que já foi contado (tira a contagem e volta a ser pendente). Do coletor e do app.
        api.MapDelete("/inventarios/{id:int}/contagem/{produtoId:int}", (int id, int produtoId, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u => ComModulo(() =>
            {
                svc.LimparContagem(id, produtoId, u.Id);
                return Results.Ok(new { inventario = Dto(svc.ObterInventario(id), Rotas.VerCusto(u)) });
            })));

        // ---------- Validade ----------

        // Itens com data, os que vencem nos próximos dias e os já vencidos.
        api.MapGet("/validade", (int? dias, HttpContext ctx) => Rotas.Autenticado(ctx, u => ComModulo(() =>
        {
            // Days are clamped to 0–365, so 500 becomes 365 and -3 becomes 0. Zero takes the
            // second call, which has no day window and sets the fourth flag. The summary still
            // gets the clamped value.
            int prazo = Math.Clamp(dias ?? 30, 0, 365);
            var lotes = prazo > 0
                ? svc.ListarLotes(null, null, prazo, false, false, 300)
                : svc.ListarLotes(null, null, null, true, false, 300);
            bool verCusto = Rotas.VerCusto(u);
            return Results.Ok(new { resumo = Dto(svc.ResumoValidade(prazo), verCusto), lotes = lotes.Select(l => Dto(l, verCusto)) });
        })));

        // Lotes de um produto. do cadastro, com o saldo e a validade de cada um.
        api.MapGet("/lotes", (int? produtoId, HttpContext ctx) => Rotas.Autenticado(ctx, u => ComModulo(() =>
        {
            // The id is optional in the query so its absence gets a message instead of a binding
            // failure.
            if (produtoId is not { } id) return Rotas.Erro("Informe o produto.");
            return Results.Ok(svc.ListarLotes(id, null, null, false, false, 100).Select(l => Dto(l, Rotas.VerCusto(u))));
        })));

        // Situação do controle de lote de um produto e os lotes dele, pra tela de entrada.
        api.MapGet("/lotes/controle", (int? produtoId, HttpContext ctx) => Rotas.Autenticado(ctx, u => ComModulo(() =>
        {
            if (produtoId is not { } id) return Rotas.Erro("Informe o produto.");
            var situacao = svc.SituacaoLote(id);
            // Lots are listed only for lot-controlled products, at most 20. Otherwise an empty
            // list keeps the field present.
            var lotes = situacao.ControlaLote
                ? svc.ListarLotes(id, null, null, false, false, 20).Select(l => Dto(l, Rotas.VerCusto(u)))
                : Enumerable.Empty<object>();
            return Results.Ok(new
            {
                situacao.ProdutoId,
                situacao.ControlaLote,
                situacao.Unidade,
                situacao.Estoque,
                situacao.EmLotes,
                situacao.SemLote,
                lotes,
            });
        })));

        // Coloca mercadoria no controle por lote e registra a entrada, pelo celular.
        // A entrada cria o lote e soma o estoque.
        api.MapPost("/lotes/entrada", (EntradaLoteReq req, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u => ComModulo(() =>
            {
                if (req.Quantidade is not { } quantidade) return Rotas.Erro("Informe a quantidade.");
                if (string.IsNullOrWhiteSpace(req.Numero)) return Rotas.Erro("Informe o número do lote.");
                // Both dates are parsed before the service call, so a malformed date aborts the
                // entry with nothing written.
                var lote = svc.EntradaLote(req.ProdutoId, req.Numero, Data(req.Fabricacao, "fabricação"), Data(req.Validade, "validade"),
                    quantidade, req.Custo, req.Documento, req.Observacao, u.Id, "Mobile", false);
                // The situation is read again after the entry so estoque and semLote include the
                // new lot.
                var situacao = svc.SituacaoLote(req.ProdutoId);
                return Results.Ok(new
                {
                    lote = new { lote.Id, lote.Numero, Validade = lote.Validade?.ToString("yyyy-MM-dd"), lote.Quantidade },
                    estoque = situacao.Estoque,
                    semLote = situacao.SemLote,
                });
            })));

        // Baixa o saldo de um lote vencido (zera ou parcial), motivo Vencido.
        api.MapPost("/lotes/{id:int}/baixa-vencimento", (int id, BaixaReq req, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u => ComModulo(() =>
            {
                // A missing quantity passes through as null. Only an explicit zero or negative
                // value is refused here.
                if (req.Quantidade is { } qtd && qtd <= 0) return Rotas.Erro("A quantidade deve ser maior que zero.");
                var movimento = svc.BaixarVencimento(id, req.Quantidade, req.Observacao, u.Id, "Mobile");
                return Results.Ok(new { movimento.Id, movimento.Quantidade, saldo = movimento.SaldoPosterior });
            })));

        // ---------- Transferência entre depósitos ----------

        // Depósitos ativos e os saldos do produto em cada um.
        var ts = new TransferenciaServico();
        api.MapGet("/depositos/produto/{id:int}", (int id, HttpContext ctx) => Rotas.Autenticado(ctx, _ => ComModulo(() =>
        {
            var saldos = ts.SaldosDoProduto(id);
            return Results.Ok(new
            {
                ativos = ts.DepositosAtivos(),
                depositos = saldos.Select(x => new { id = x.DepositoId, nome = x.Deposito, x.Padrao, x.Quantidade, x.Unidade }),
            });
        })));

        // Move a mercadoria de um depósito pra outro.
        api.MapPost("/transferencias", (TransferenciaReq req, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u => ComModulo(() =>
            {
                if (req.Quantidade is not { } quantidade) return Rotas.Erro("Informe a quantidade.");
                // Origin and destination are handed to the service as sent.
                var t = ts.Transferir(req.ProdutoId, req.OrigemId, req.DestinoId, quantidade, req.Observacao, u.Id, "Mobile");
                return Results.Ok(new { t.Id, documento = TransferenciaServico.Documento(t.Id), t.Quantidade });
            })));

        // ---------- Perdas e desvios ----------

        // Os motivos de perda, pra escolher no coletor.
        api.MapGet("/perdas/motivos", (HttpContext ctx) => Rotas.Autenticado(ctx, _ =>
            Results.Ok(ControleEstoqueServico.MotivosPerda.Select(m => new
            {
                id = m.ToString(),
                nome = ControleEstoqueServico.NomeMotivo(m),
            }))));

        // Últimas perdas registradas, pra conferência na tela.
        api.MapGet("/perdas", (int? dias, HttpContext ctx) => Rotas.Autenticado(ctx, u => ComModulo(() =>
        {
            // The window counts today as one of the days: the default 7 starts six days back and
            // ends today, by the server's local date. Days are clamped to 1–90, so 0 or a negative
            // value still gives one day.
            int prazo = Math.Clamp(dias ?? 7, 1, 90);
            var perdas = svc.ListarPerdas(DateTime.Today.AddDays(1 - prazo), DateTime.Today, null, null, null, 50);
            bool verCusto = Rotas.VerCusto(u);
            // The total adds only the up to 50 losses returned, not every loss in the window. It
            // is null when the user may not see cost.
            decimal? total = verCusto ? perdas.Sum(p => p.Valor) : null;
            return Results.Ok(new { total, perdas = perdas.Select(p => Dto(p, verCusto)) });
        })));

        // Registra uma perda e baixa o saldo.
        api.MapPost("/perdas", (PerdaReq req, HttpContext ctx) =>
            Rotas.AutenticadoGestao(ctx, u => ComModulo(() =>
            {
                // Enum.TryParse ignores case and also accepts numeric strings, even numbers no
                // member holds. The MotivosPerda check rejects every reason outside the loss list,
                // numeric ones included.
                if (!Enum.TryParse<MotivoMovimento>(req.Motivo, true, out var motivo)
                    || !ControleEstoqueServico.MotivosPerda.Contains(motivo))
                    return Rotas.Erro("Escolha o motivo da perda.");
                if (req.Quantidade is not { } quantidade) return Rotas.Erro("Informe a quantidade.");
                var movimento = svc.RegistrarPerda(req.ProdutoId, motivo, quantidade, req.LoteId, req.Observacao, u.Id, "Mobile");
                return Results.Ok(new
                {
                    movimento.Id,
                    movimento.Quantidade,
                    saldo = movimento.SaldoPosterior,
                    valor = Math.Round(movimento.Quantidade * (movimento.CustoUnitario ?? 0), 2),
                });
            })));
    }

    /// <summary>Contagem do inventário. Informa o produto por id ou por código de barras, a API localiza igual ao PDV.</summary>
    public record ContagemReq(int? ProdutoId, string? Codigo, decimal? Quantidade, bool? Somar);

    /// <summary>Registro de uma perda ou desvio. Motivo é o nome do enum.</summary>
    public record PerdaReq(int ProdutoId, string Motivo, decimal? Quantidade, int? LoteId, string? Observacao);

    /// <summary>
    /// Quantity is not nullable here, so an omitted value binds as 0.
    /// </summary>
    public record MovimentoReq(int ProdutoId, TipoMovimento Tipo, decimal Quantidade, decimal? Custo, string? Documento, string? Observacao);

    /// <summary>
    /// A null quantity is passed on as null rather than treated as zero.
    /// </summary>
    public record BaixaReq(decimal? Quantidade, string? Observacao);

    /// <summary>Transferência entre depósitos. Sem efeito no total do produto.</summary>
    public record TransferenciaReq(int ProdutoId, int OrigemId, int DestinoId, decimal? Quantidade, string? Observacao);

    /// <summary>
    /// Entrada com controle por lote pelo celular. Cria o lote e soma o estoque.
    /// Datas em ISO (aaaa-MM-dd).
    /// </summary>
    public record EntradaLoteReq(int ProdutoId, string Numero, string? Validade, string? Fabricacao,
        decimal? Quantidade, decimal? Custo, string? Documento, string? Observacao);
}
