using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PrireFen.Desktop.Servidor;

/// <summary>
/// A tela de venda que o navegador do celular enxerga.
///
/// Reaproveita as mesmas regras da loja: a venda passa pelo mesmo caminho dela. Aqui só se confere
/// quem está logado e o que falta no pedido.
/// </summary>
internal static class RotasVendaCelular
{
    /// <summary>A edição que sobe na hora da partida.</summary>
    internal static Edicao EdicaoServida { get; set; } = Edicao.Atual;

    /// <summary>A loja está no modo simples? Por padrão, segue a edição gratuita.</summary>
    internal static Func<bool> ModoSimples { get; set; } = () => EdicaoServida.Gratuita;

    /// <summary>Está ligada? Se não, toda rota daqui responde como se nem existisse.</summary>
    internal static bool Ligada => EdicaoServida.VenderPeloCelular;

    /// <summary>
    /// As formas aceitas no celular. No fiado a venda exige o cliente escolhido.
    /// </summary>
    internal static readonly FormaPagamento[] Formas =
    {
        FormaPagamento.Dinheiro, FormaPagamento.Pix, FormaPagamento.Cartao, FormaPagamento.Fiado,
    };

    /// <summary>Registra as rotas da venda pelo celular.</summary>
    public static void Mapear(RouteGroupBuilder api)
    {
        api.MapGet("/venda/situacao", (HttpContext ctx) => Vendedor(ctx, u => Results.Ok(Situacao(u))));

        api.MapPost("/venda/caixa/abrir", (AbrirReq req, HttpContext ctx) => Vendedor(ctx, u =>
        {
            if (RespostaUnica.Chave(ctx) is null)
                return Rotas.Erro("Envio sem chave. Atualize a página e tente de novo.", 400);
            try
            {
                // The caixa belongs to this computer's terminal, not to the phone, so every phone
                // sells into the same open caixa.
                new CaixaServico().Abrir(Banco.Terminal, req.TrocoInicial, u.Id);
            }
            catch (RegraNegocioException ex) when (ex.Message == "Já existe um caixa aberto neste computador.")
            {
                // Outra aba abriu o caixa um instante antes e ganhou a corrida. Nao e erro pra quem chegou
                // depois: o caixa esta aberto, que e o que ele queria. Falha de conexao nao cai aqui e
                // continua virando a tela do problema, porque ai nao abriu nada.
            }

            // Both cases answer with the current situation, so the late tab sees the caixa the
            // other tab opened.
            return Results.Ok(Situacao(u));
        }));

        // It asks for 60 so that up to 30 sellable products can remain after services and combos
        // are dropped.
        api.MapGet("/venda/produtos", (string? busca, HttpContext ctx) => Vendedor(ctx, _ =>
            Results.Ok(new ProdutoServico().Listar(busca, null, false, false, 60)
                .Where(p => p.Tipo != TipoProduto.Servico && p.Tipo != TipoProduto.Combo)
                .Take(30).Select(Produto))));

        api.MapGet("/venda/codigo", (string? c, HttpContext ctx) => Vendedor(ctx, u =>
        {
            var leitura = ResolvedorCodigo.Ler(c ?? "");
            // Codes read as a service order, a tab or a ready card carry no product, so they answer
            // as not found.
            if (leitura?.Produto is null || leitura.Tipo is TipoLeitura.Nenhum)
                return Rotas.Erro($"Não achei o código {(c ?? "").Trim()}.", 404);
            if (leitura.Produto.Tipo is TipoProduto.Servico or TipoProduto.Combo)
                return Rotas.Erro($"\"{leitura.Produto.Nome}\" não é vendido assim. Escolha pela busca.", 404);

            using (var db = Banco.Criar())
                ProdutoRegras.PreencherEntrada(db, new[] { leitura.Produto });
            // The quantity, code id and fixed total from the reading go back to the phone, which
            // returns them in the ItemReq fields.
            return Results.Ok(new { produto = Produto(leitura.Produto), quantidade = leitura.Quantidade, codigoId = leitura.Codigo?.Id, totalFixo = leitura.TotalFixo });
        }));

        api.MapGet("/venda/clientes", (string? busca, HttpContext ctx) => Vendedor(ctx, _ =>
            Results.Ok(new ClienteServico().Buscar(busca, false, 20).Select(c => new
            {
                c.Cliente.Id, c.Cliente.Nome, Deve = c.Saldo,
                // O limite novo é o que vale; o limite antigo de fiado só entra se ninguém pôs limite novo.
                Limite = c.Cliente.LimiteCredito ?? c.Cliente.LimiteFiado,
            }))));

        // Venda simulada: o total que ele vê e quando os preços desta lista valem. Faz a mesma conta da
        // venda sem gravar nada e sem descontar estoque.
        api.MapPost("/venda/previa", (VendaReq req, HttpContext ctx) => Vendedor(ctx, u =>
        {
            // The preview needs no open caixa and no send key. soItens skips the payment, total
            // and customer checks, so an unfinished cart can still be priced.
            var pedido = Requisicao(req, u, 0, Guid.NewGuid(), soItens: true);
            var previa = new VendaServico().Previa(pedido);
            // Desconto negativo vira zero, e o desconto vai arredondado nos centavos.
            var desconto = Math.Round(Math.Max(0, req.Desconto), 2);
            return Results.Ok(new
            {
                previa.Subtotal, Desconto = desconto, Total = previa.Subtotal - desconto,
                Momento = previa.MomentoUtc, Linhas = previa.Linhas.Select(l => new { l.Indice, l.PrecoUnitario, l.Total }),
            });
        }));

        api.MapPost("/venda", (VendaReq req, HttpContext ctx) => Vendedor(ctx, u =>
        {
            var chave = RespostaUnica.Chave(ctx);
            if (chave is null)
                return Rotas.Erro("Envio sem chave. Atualize a página e tente de novo.", 400);
            var venda = new VendaServico().ObterPorChave(chave.Value);
            // A resend whose key already has a sale reuses that sale's caixa. The retry still
            // reaches the recorded sale even if the caixa was closed since. Only a new sale needs
            // an open caixa.
            var caixaId = venda?.CaixaId ?? new CaixaServico().ObterAberto(Banco.Terminal)?.Id;
            if (caixaId is null)
                return Results.Json(new { erro = "O caixa está fechado. Abra o caixa para vender.", caixaFechado = true }, statusCode: 409);

            var pedido = Requisicao(req, u, caixaId.Value, chave.Value, soItens: false);
            try
            {
                // This runs after Requisicao, which already demanded TotalEsperado and refused a
                // negative discount. It runs before Finalizar, so a discount over the limit
                // records nothing.
                ConferirDesconto(req, u);
                return Results.Ok(Resumo(new VendaServico().Finalizar(pedido)));
            }
            catch (PrecoMudouException mudou)
            {
                // The 409 carries the new total so the phone can show it. A cancelled sale answers
                // 410 instead.
                return Results.Json(new { erro = mudou.Message, totalNovo = mudou.TotalNovo, precoMudou = true }, statusCode: 409);
            }
            catch (VendaCanceladaException cancelada)
            {
                return Results.Json(new { erro = cancelada.Message, cancelada = true }, statusCode: 410);
            }
        }));

        // O painel da loja. Quem é só caixa vê apenas as próprias vendas de hoje.
        api.MapGet("/venda/resumo", (string? janela, HttpContext ctx) => Vendedor(ctx, u =>
        {
            // A cashier never triggers the store-wide reading, so totals, ranking, stock and fiado
            // are not computed for them.
            if (u.EhCaixa)
            {
                // Só as vendas deste caixa, no feitio compacto da lista. Os números grandes (total,
                // giro, ranking) continuam escondidos.
                var minhas = PainelLoja.VendasDeHoje(u.Id);
                return Results.Ok(new { SoMinhas = true, Vendas = minhas.Select(Linha) });
            }

            // An empty or unknown value falls back to today. Both spellings of month are accepted
            // after lowering the case.
            var janelaLoja = (janela ?? "").ToLowerInvariant() switch
            {
                "semana" => JanelaLoja.Semana,
                "mes" or "mês" => JanelaLoja.Mes,
                _ => JanelaLoja.Hoje,
            };

            var resumo = PainelLoja.Ler(janelaLoja, u.Id);
            return Results.Ok(new
            {
                SoMinhas = false,
                Janela = janelaLoja.ToString().ToLowerInvariant(),
                Hoje = Periodo(resumo.Hoje),
                Semana = Periodo(resumo.Semana),
                Mes = Periodo(resumo.Mes),
                Formas = resumo.Formas.Select(f => new { Forma = f.Item1.ToString(), Nome = FormaPagamentoTexto.Nome(f.Item1), Valor = f.Item2, Vendas = f.Item3 }),
                MaisVendidos = resumo.MaisVendidos.Select(m => new { Nome = m.Rotulo, Valor = m.Valor }),

                // Lucro só com o custo preenchido; as vendas sem custo saem contadas à parte.
                Lucro = resumo.Lucro is { } l ? new { Lucro = l.Lucro, ComCusto = l.VendasComCusto, SemCusto = l.VendasSemCusto } : null,

                Acabando = resumo.Acabando.Select(p => new { p.Id, p.Nome, Saldo = p.EstoqueAtual, Minimo = p.EstoqueMinimo, p.Unidade }),
                AcabandoTotal = resumo.AcabandoTotal,

                Fiado = new
                {
                    Total = resumo.FiadoAReceber, Clientes = resumo.ClientesDevendo,
                    Maiores = resumo.MaioresFiados.Select(m => new { Nome = m.Item1, Valor = m.Item2 }),
                },

                CaixaAberto = resumo.CaixaAberto,
                DinheiroNoCaixa = resumo.DinheiroNoCaixa,
                LojaSemVendas = resumo.LojaSemVendas,
            });
        }));

        // Detalhe de uma venda; quem é só caixa vê apenas as suas.
        api.MapGet("/venda/{id:int}", (int id, HttpContext ctx) => Vendedor(ctx, u =>
        {
            var venda = new VendaServico().Obter(id);
            if (venda is null)
                return Rotas.Erro("Venda não encontrada.", 404);
            // Existence is checked first, so a cashier gets 404 for a missing sale and 403 only
            // for someone else's sale.
            if (u.EhCaixa && venda.UsuarioId != u.Id)
                return Rotas.Erro("Você só vê as suas vendas.", 403);
            return Results.Ok(new
            {
                Venda = Resumo(venda),
                Itens = venda.Itens.Select(i => new { i.Descricao, i.Quantidade, i.Unidade, i.PrecoUnitario, i.Total }),
                Pagamentos = venda.Pagamentos.Select(p => new { Forma = p.Forma.ToString(), Nome = FormaPagamentoTexto.Nome(p.Forma), p.Valor, p.Troco }),
            });
        }));
    }

    /// <summary>Um item do pedido que o celular manda.</summary>
    public record ItemReq(int? ProdutoId, decimal Quantidade, bool Avulso = false,
        string? Descricao = null, decimal? Valor = null,
        int? CodigoId = null, decimal? TotalFixo = null);

    /// <summary>A forma de pagamento que o celular cobra.</summary>
    public record PagamentoReq(FormaPagamento Forma, decimal? Recebido = null, int Parcelas = 1);

    /// <summary>A venda completa enviada pelo celular.</summary>
    public record VendaReq(List<ItemReq> Itens, decimal Desconto, int? ClienteId,
        PagamentoReq? Pagamento, decimal? TotalEsperado, DateTime? MomentoPreco, bool AceitarTotalMostrado);

    /// <summary>O valor de caixa inicial que o celular envia para abrir o caixa.</summary>
    public record AbrirReq(decimal TrocoInicial);

    /// <summary>Confere o usuário logado, se a venda pelo celular está ligada e se ele pode vender.</summary>
    private static IResult Vendedor(HttpContext ctx, Func<Usuario, IResult> acao)
        => Rotas.Autenticado(ctx, u =>
        {
            // The switch is checked before the permission, so with it off even a user who is
            // allowed to sell gets 404.
            if (!Ligada)
                return Rotas.Erro("A venda pelo celular não está ligada neste programa.", 404);
            if (!Permissao.Pode(u, "venda.usar"))
                return Rotas.Erro("Seu usuário não pode vender. Peça a quem administra o sistema.", 403);
            return acao(u);
        });

    /// <summary>
    /// O caixa aberto neste computador, o item avulso, as formas aceitas e o desconto máximo do usuário.
    /// </summary>
    private static object Situacao(Usuario usuario)
    {
        // The cash expected in the caixa is filled only when the user has caixa.ver_esperado
        // permitted. Otherwise it goes as null.
        var caixa = new CaixaServico().ObterAberto(Banco.Terminal);
        using var db = Banco.Criar();
        var avulso = ItemAvulso.ProdutoId(db);
        return new
        {
            Caixa = caixa is null ? null : new
            {
                caixa.Id, Numero = caixa.Id, AbertoPor = caixa.UsuarioAbertura?.Nome, Desde = caixa.CriadoEm,
                Dinheiro = Permissao.Nivel(db, usuario, "caixa.ver_esperado") == NivelPermissao.LIBERAR
                    ? new CaixaServico().Resumo(caixa.Id).DinheiroEsperado : (decimal?)null,
            },
            PodeAbrir = caixa is null,
            Avulso = new
            {
                Ligado = avulso != null,
                Teto = ItemAvulso.Teto(db),
            },
            Formas = Formas.Select(f => new
            {
                Forma = f.ToString(),
                Nome = FormaPagamentoTexto.Nome(f),
            }),
            DescontoMaximo = Permissao.Nivel(db, usuario, "venda.desconto") == NivelPermissao.LIBERAR
                ? Permissao.Limites(db, usuario).Item2 : 0m,
        };
    }

    /// <summary>O produto no formato que a tela do celular usa.</summary>
    private static object Produto(Produto p)
        => new
        {
            p.Id, p.Codigo, p.Nome, Preco = p.PrecoVenda, p.Unidade,
            Saldo = !p.ControlaEstoque || p.JaTeveEntrada == false ? (decimal?)null : p.EstoqueAtual,
            Pesavel = p.Pesavel || p.Unidade is "KG" or "G",
        };

    private static object Resumo(Venda venda) => new
    {
        venda.Id, Numero = venda.Id, venda.Total, venda.Troco, venda.Desconto,
        Forma = venda.FormaPagamento.ToString(), NomeForma = FormaPagamentoTexto.Nome(venda.FormaPagamento),
        venda.Cliente, Em = venda.CriadoEm, Cancelada = venda.Status == StatusVenda.Cancelada,
    };

    /// <summary>Um período do painel, com o período anterior para comparar.</summary>
    internal static object Periodo(PeriodoLoja p) => new
    {
        Vendido = p.Vendido, Vendas = p.Vendas, VendidoAntes = p.VendidoAntes, VendasAntes = p.VendasAntes,
        Variacao = p.Variacao,
    };

    /// <summary>A venda em uma linha, para a lista do caixa.</summary>
    private static object Linha(Venda venda) => new
    {
        venda.Id, venda.Total, Forma = FormaPagamentoTexto.Nome(venda.FormaPagamento),
        Em = venda.CriadoEm, Cancelada = venda.Status == StatusVenda.Cancelada,
    };

    /// <summary>
    /// O desconto pedido, em porcentagem do total bruto, não pode passar do limite que o usuário tem.
    /// Acima disso, a venda é feita no computador.
    /// </summary>
    private static void ConferirDesconto(VendaReq req, Usuario usuario)
    {
        if (req.Desconto <= 0)
            return;
        using var db = Banco.Criar();
        // Without the venda.desconto permission the limit is 0, so any discount is refused with
        // the shorter message.
        var maximo = Permissao.Nivel(db, usuario, "venda.desconto") == NivelPermissao.LIBERAR
            ? Permissao.Limites(db, usuario).Item2
            : 0m;
        var bruto = (req.TotalEsperado ?? 0) + req.Desconto;
        // The percentage is taken over the gross total, which is the expected total plus the
        // discount. With TotalEsperado 90 and Desconto 10 the gross is 100 and the discount is
        // 10%, so it is refused if the user's limit is 5. A gross of zero or less is refused
        // before dividing.
        if (bruto <= 0 || req.Desconto / bruto * 100m > maximo)
            throw new RegraNegocioException(maximo <= 0 ? "Desconto: faça no computador." : $"Desconto acima de {maximo:0.##}%: faça no computador.");
    }

    /// <summary>
    /// Monta o pedido da venda com o caixa e o usuário logado. Com soItens, só os itens, para a prévia;
    /// senão confere também o pagamento, o total esperado e o cliente do fiado.
    /// </summary>
    private static PrireFen.Dados.Servicos.VendaRequisicao Requisicao(VendaReq req, Usuario u, int caixaId, Guid chave, bool soItens)
    {
        // A missing item list counts as empty and is refused. More than 200 items is refused as
        // well.
        var itens = req.Itens ?? new();
        if (itens.Count == 0)
            throw new RegraNegocioException("Adicione ao menos um item à venda.");
        if (itens.Count > 200)
            throw new RegraNegocioException("Venda grande demais para o celular. Faça no computador.");

        // O produto do item avulso só é consultado quando alguma linha do pedido é avulsa.
        var avulso = itens.Any(i => i.Avulso) ? ItemAvulso.ProdutoId() : null;

        // An avulso line needs the avulso product to be configured, and a missing Valor counts as
        // 0. Any other line needs a ProdutoId.
        var lista = itens.Select(i => i.Avulso
                ? ItemAvulso.Linha(avulso ?? throw new RegraNegocioException("O item avulso está desligado nesta loja. Cadastre o produto para vender."), i.Descricao, i.Valor ?? 0, i.Quantidade)
                : new PrireFen.Dados.Servicos.ItemVenda(i.ProdutoId ?? throw new RegraNegocioException("Item sem produto. Escolha de novo."), i.Quantidade) { CodigoId = i.CodigoId, TotalFixo = i.TotalFixo })
            .ToList();

        if (soItens)
            return new PrireFen.Dados.Servicos.VendaRequisicao { Chave = chave, CaixaId = caixaId, UsuarioId = u.Id, Itens = lista };

        var pag = req.Pagamento;
        // Only the four forms in Formas are accepted. Anything else asks for the form again.
        if (pag is null || !Formas.Contains(pag.Forma))
            throw new RegraNegocioException("Escolha a forma de pagamento.");
        var total = req.TotalEsperado ?? throw new RegraNegocioException("Atualize a venda e tente de novo.");
        if (req.Desconto < 0)
            throw new RegraNegocioException("Desconto inválido.");
        if (pag.Forma == FormaPagamento.Fiado && req.ClienteId is null)
            throw new RegraNegocioException("Na venda fiado, escolha o cliente.");
        // Without Recebido, the cash paid equals the total, so no change is given. Card
        // installments are clamped to 1..24, so 0 becomes 1 and 36 becomes 24. Other forms always
        // use 1.
        if (pag.Forma == FormaPagamento.Dinheiro && pag.Recebido is { } recebido && recebido < total)
            throw new RegraNegocioException("O valor recebido é menor que o total.");

        // Só o dinheiro leva o valor recebido; o cartão pode ser parcelado.
        var pagamento = pag.Forma != FormaPagamento.Dinheiro
            ? new PagamentoNovo(pag.Forma, total, null, null, null, pag.Forma == FormaPagamento.Cartao ? Math.Clamp(pag.Parcelas, 1, 24) : 1)
            : new PagamentoNovo(FormaPagamento.Dinheiro, pag.Recebido ?? total, pag.Recebido ?? total);

        // TotalEsperado is the amount after the discount. ClienteId is kept only for fiado, so a
        // customer chosen with another form is dropped.
        return new PrireFen.Dados.Servicos.VendaRequisicao
        {
            Chave = chave, CaixaId = caixaId, UsuarioId = u.Id, Itens = lista,
            Desconto = Math.Round(req.Desconto, 2), ClienteId = pag.Forma == FormaPagamento.Fiado ? req.ClienteId : null,
            Pagamentos = new[] { pagamento }, TotalEsperado = total, MomentoPreco = req.MomentoPreco, AceitarTotalMostrado = req.AceitarTotalMostrado,
            Observacao = "Venda pelo celular",
        };
    }
}
