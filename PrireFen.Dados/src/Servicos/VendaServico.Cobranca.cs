using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>O que o balcão manda cobrar chega pronto; o resto é somar, baixar e gravar no mesmo banco.</summary>
public partial class VendaServico
{
    /// <summary>O total pronto e a forma certa. Quem sabe o que o cliente recebeu, como o cupom fiscal, diz o tanto.</summary>
    public Venda Finalizar(int caixaId, int usuarioId, IReadOnlyList<ItemVendaNova> itens, decimal desconto,
        FormaPagamento forma, decimal? valorRecebido, string? cliente, int? clienteId = null)
    {
        if (forma == FormaPagamento.Fiado && !clienteId.HasValue)
            throw new RegraNegocioException("Na venda fiado, escolha o cliente.");
        return Executar(new() { CaixaId = caixaId, UsuarioId = usuarioId, Itens = Informados(itens), Desconto = desconto, Unico = (forma, valorRecebido), Cliente = cliente, ClienteId = clienteId });
    }

    /// <summary>
    /// A venda com vários pagamentos.
    /// <paramref name="pedidoId"/> é a cobrança de pedido: cria a venda, dá baixa, credita o fidelidade e fecha o pedido,
    /// tudo no mesmo banco. <paramref name="abastecimentoIds"/> é a cobrança de abastecimentos pendentes do PDV.
    /// </summary>
    public Venda Finalizar(int caixaId, int usuarioId, IReadOnlyList<ItemVendaNova> itens, decimal desconto,
        IReadOnlyList<PagamentoNovo> pagamentos, string? cliente, int? clienteId = null,
        int? pedidoId = null, IReadOnlyList<int>? abastecimentoIds = null, int? descontoAutorizadoPor = null)
        => Executar(new() { CaixaId = caixaId, UsuarioId = usuarioId, Itens = Informados(itens), Desconto = desconto,
            Pagamentos = pagamentos, Cliente = cliente, ClienteId = clienteId, PedidoId = pedidoId,
            AbastecimentoIds = abastecimentoIds ?? Array.Empty<int>(), AutorizadoPorId = descontoAutorizadoPor });

    private static List<ItemVenda> Informados(IReadOnlyList<ItemVendaNova> itens)
        => (itens ?? Array.Empty<ItemVendaNova>()).Select(i => new ItemVenda(i.ProdutoId, i.Quantidade)
        {
            PrecoInformado = i.PrecoUnitario,
            TotalFixo      = i.TotalFixo,
        }).ToList();

    /// <summary>A tela de venda chama isto: o total nunca é calculado do lado de cá, e a grava é idempotente.</summary>
    public Venda Finalizar(VendaRequisicao r)
    {
        ConferirRequisicao(r);
        // O hash é do que o operador operou, não do que o caixa decidiu depois (autorizado por, total mostrado).
        var hash = HashDe(r);
        // Cheap check with no transaction. It is repeated inside the transaction with the caixa
        // locked.
        using (var db = Banco.Criar())
            if (JaGravada(db, r.Chave, hash) is { } jaFeita) return jaFeita;

        try
        {
            return Executar(new()
            {
                CaixaId = r.CaixaId, UsuarioId = r.UsuarioId, Itens = r.Itens, Desconto = r.Desconto,
                Pagamentos = r.Pagamentos, Cliente = r.Cliente, ClienteId = r.ClienteId,
                PedidoId = r.Pedidos.Count > 0 ? r.Pedidos[0].PedidoId : null, AbastecimentoIds = r.AbastecimentoIds,
                AutorizadoPorId = r.AutorizadoPorId, Requisicao = r, Hash = hash,
            });
        }
        // Duas vendas com a mesma chave ao mesmo tempo: a do índice único vira a gravada, a outra volta o que lhe coube.
        catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when (ex.InnerException is PostgresException
            { SqlState: PostgresErrorCodes.UniqueViolation, ConstraintName: "ix_vendas_chave" })
        {
            using var db = Banco.Criar();
            return JaGravada(db, r.Chave, hash)
                ?? throw new RegraNegocioException("A venda já estava sendo gravada. Confira em Vendas antes de cobrar de novo.");
        }
    }

    /// <summary>O que o PDV tem na tela neste ajuste, com o mesmo cálculo do que ele quer cobrar.</summary>
    public ResultadoPreco Previa(VendaRequisicao r)
    {
        using var db = Banco.Criar();
        return PrecificacaoServico.Calcular(db, Linhas(r.Itens), Contexto(r.ClienteId, HoraServidor(db)));
    }

    // Um campo na requisição que esta grava não conhece não pode passar batido: a venda sairia sem ele.
    private static void ConferirRequisicao(VendaRequisicao r)
    {
        if (r.Chave == Guid.Empty)
            throw new RegraNegocioException("Venda sem chave. Feche e abra a tela de venda e tente de novo.");
        // Only one whole order is supported: no split part (items or person) and no amount
        // different from what is due (service fee or credit).
        if (r.Pedidos.Count > 1 || r.Pedidos.Any(c => c.Itens is not null || c.Pessoa.HasValue
                                                   || c.TaxaServicoPercentual.HasValue || c.CreditoUsar.HasValue))
            throw RecursoIndisponivel.Erro("Cobrança de várias comandas, por item ou com taxa de serviço");
        if (r.DocumentoId.HasValue || r.Itens.Any(i => i.DocumentoItemId.HasValue))
            throw RecursoIndisponivel.Erro("Cobrança de orçamento ou condicional");
        if (r.OrdemServicoId.HasValue || r.Itens.Any(i => i.OrdemServicoItemId.HasValue))
            throw RecursoIndisponivel.Erro("Cobrança de ordem de serviço");
        if (r.AgendamentoId.HasValue || r.Itens.Any(i => i.PacoteSaldoId.HasValue))
            throw RecursoIndisponivel.Erro("Cobrança de agendamento ou pacote");
        if (r.Entrega is not null || r.Itens.Any(i => i.Entrega != default))
            throw RecursoIndisponivel.Erro("Entrega da venda");
        if (r.TabelaPrecoId.HasValue) throw RecursoIndisponivel.Erro("Tabela de preço");
        if (r.Modo != ModoVenda.Normal || r.TotalContingencia is not null)
            throw RecursoIndisponivel.Erro("Venda em contingência");
        if (r.Itens.Any(i => i.Complementos.Count > 0)) throw RecursoIndisponivel.Erro("Complementos na venda");
        if (r.Itens.Any(i => i.Series.Count > 0)) throw RecursoIndisponivel.Erro("Venda com número de série");
        if (r.Itens.Any(i => i.MedidasJson is not null)) throw RecursoIndisponivel.Erro("Venda por medida");
        if (r.Itens.Any(i => i.Divergencia)) throw RecursoIndisponivel.Erro("Preço divergente");
    }

    /// <summary>
    /// Tudo o que muda a venda entra no hash; ficam fora o autorizado por, o total esperado, o momento do preço e o
    /// aceite do total mostrado.
    /// </summary>
    private static string HashDe(VendaRequisicao r)
        => OperacaoUnicaServico.Hash(r with { AutorizadoPorId = null, TotalEsperado = null, MomentoPreco = null, AceitarTotalMostrado = false });

    /// <summary>A venda que esta chave gravou antes, ou o aviso de que a mesma chave saiu com outros itens.</summary>
    private static Venda? JaGravada(AppDbContext db, Guid chave, string hash)
    {
        var venda = db.Vendas.AsNoTracking().Include(x => x.Itens).Include(x => x.Pagamentos).AsSplitQuery()
            .FirstOrDefault(x => x.Chave == chave);
        if (venda is null) return null;
        // Same key with different content is refused outright rather than returning or recording
        // either version.
        if (venda.HashConteudo != hash)
            throw new RegraNegocioException("A mesma operação foi enviada com itens diferentes. Nada foi gravado: confira e envie de novo.");
        // A cancelled sale under this key is reported as such, never recorded again.
        if (venda.Status == StatusVenda.Cancelada) throw new VendaCanceladaException(venda);
        return venda;
    }

    /// <summary>
    /// Server clock in UTC, so the pricing moment does not depend on the terminal's clock.
    /// </summary>
    private static DateTime HoraServidor(AppDbContext db)
        => db.Database.SqlQuery<DateTime>($"SELECT now() AS \"Value\"").Single().ToUniversalTime();

    /// <summary>
    /// O <c>now()</c> da venda e o aviso do caixa saem da mesma consulta: o NOTIFY entrega depois do commit, então a
    /// primeira volta pedia o caixa antes de a venda existir. O <c>now()</c> não se move dentro da transação.
    /// </summary>
    private static DateTime HoraServidorAvisando(AppDbContext db, int caixaId)
        => db.Database.SqlQuery<DateTime>($"SELECT now() AS \"Value\" FROM pg_notify({"obveria_eventos"}, {Eventos.Carga("caixa", EventoVenda(caixaId))})")
            .Single().ToUniversalTime();

    private static object EventoVenda(int caixaId) => new { tipo = "venda", caixaId };

    private static ContextoPreco Contexto(int? clienteId, DateTime momentoUtc)
        => new(momentoUtc, CanalVenda.Pdv) { ClienteId = clienteId };

    private static List<LinhaPreco> Linhas(IReadOnlyList<ItemVenda> itens)
        => itens.Select((i, n) => new LinhaPreco(n, i.ProdutoId, i.Quantidade)
        {
            CodigoId = i.CodigoId, PrecoInformado = i.PrecoInformado, TotalFixo = i.TotalFixo,
            DescontoManual = i.DescontoManual, EtiquetaRebaixaId = i.EtiquetaRebaixaId,
        }).ToList();

    /// <summary>
    /// O total que o operador viu na tela. O que a tela mostrava vale até <see cref="PrecoCongelado"/>; depois disso,
    /// ou se o preço mudou nesse meio-tempo, a venda volta com o total novo.
    /// </summary>
    private static ResultadoPreco ConferirTotal(AppDbContext db, VendaRequisicao r, List<LinhaPreco> linhas,
        ResultadoPreco agora, DadosPreco dados, decimal totalAgora, out bool mantido)
    {
        mantido = false;
        // No total seen on screen, or the same total: the current price stands and nothing is
        // held.
        if ((r.TotalEsperado is null || r.TotalEsperado == totalAgora)) return agora;
        // The screen moment may be at most one minute ahead of the server clock and at most
        // PrecoCongelado behind it. Example: server at 10:00, screen priced at 09:57, which is 3
        // minutes, so it is still held.
        if (r.MomentoPreco is { } momento && (momento = momento.ToUniversalTime()) <= agora.MomentoUtc.AddMinutes(1)
            && agora.MomentoUtc - momento <= PrecoCongelado)
        {
            var pelaTela = MotorPreco.Calcular(PrecificacaoServico.ComPrecosEm(db, dados, momento), linhas, Contexto(r.ClienteId, momento));
            // Only the typed items are repriced at the screen moment; order, delivery fee and
            // discounts stay as they are now. Example: totalAgora 110 with typed items at 100 now
            // and 95 then gives 105, which must equal TotalEsperado. The shown total is then kept
            // if the current total is lower, or if today's data priced at that moment gives the
            // same subtotal, or if the operator accepted the shown total.
            if (totalAgora - agora.Subtotal + pelaTela.Subtotal == r.TotalEsperado
                && (totalAgora < r.TotalEsperado || MotorPreco.Calcular(dados, linhas, Contexto(r.ClienteId, momento)).Subtotal == pelaTela.Subtotal
                    || r.AceitarTotalMostrado))
            {
                mantido = true;
                return pelaTela;
            }
        }
        // The exception carries the current total and pricing so the screen can show them and ask
        // again.
        throw new PrecoMudouException($"O preço mudou: o total era {r.TotalEsperado:C2} e agora é {totalAgora:C2}.",
            totalAgora, agora);
    }

    /// <summary>
    /// As liberações que valem por permissão: item avulso acima do teto, preço digitado, etiqueta fora do preço e
    /// desconto no item.
    /// </summary>
    /// <param name="pesavel">Quem pesa não discute a etiqueta: o que anunciou sai no preço mesmo fora da tabela.</param>
    private static List<string> ConferirPermissoes(AppDbContext db, VendaRequisicao r, Usuario operador,
        ResultadoPreco preco, Func<int, bool> pesavel, int? avulso = null)
    {
        var aviso = new List<string>();
        if (avulso is { } idAvulso && preco.Linhas.Any(l => r.Itens[l.Indice].ProdutoId == idAvulso))
        {
            var teto = ItemAvulso.Teto(db);
            var acima = teto > 0 ? preco.Linhas.Where(l => r.Itens[l.Indice].ProdutoId == idAvulso && l.Total > teto).ToList() : null;
            if (acima is { Count: > 0 })
            {
                var quem = Permissao.Exigir(db, operador.Id, "venda.alterar_preco", r.AutorizadoPorId,
                    $"Item avulso acima de R$ {teto:N2} exige a liberação de um supervisor.");
                aviso.Add($"item avulso acima de R$ {teto:N2}: {string.Join(", ", acima.Select(l => l.Total.ToString("N2")))}" + (quem is null ? "" : $" · liberado por {quem.Nome}"));
            }
        }

        var precosDigitados = preco.Linhas.Where(l => l.Origem == OrigemPreco.Manual && l.PrecoUnitario != l.PrecoTabela
            && r.Itens[l.Indice].ProdutoId != avulso);
        if (precosDigitados.Any())
        {
            var quem = Permissao.Exigir(db, operador.Id, "venda.alterar_preco", r.AutorizadoPorId,
                "Alterar o preço exige a liberação de um supervisor.");
            aviso.Add($"preço digitado em {precosDigitados.Count()} item(ns)" + (quem is null ? "" : $" · liberado por {quem.Nome}"));
        }

        var etiqueta = preco.Linhas.Where(l => EtiquetaForaDoPreco(r.Itens[l.Indice], l, pesavel(l.ProdutoId))).ToList();
        if (etiqueta is { Count: > 0 })
        {
            var quem = Permissao.Exigir(db, operador.Id, "venda.alterar_preco", r.AutorizadoPorId,
                "O valor da etiqueta é diferente do preço do produto. Cobrar por ele exige a liberação de um supervisor.");
            aviso.Add("etiqueta com valor diferente do preço: "
                + string.Join(", ", etiqueta.Take(5).Select(l => $"{l.Total + l.DescontoManual:N2} (preço {l.PrecoTabela:N2})"))
                + (quem is null ? "" : $" · liberado por {quem.Nome}"));
        }

        var comDesconto = preco.Linhas.Where(l => l.DescontoManual > 0).ToList();
        if (comDesconto.Count == 0) return aviso;
        Permissao.Exigir(db, operador.Id, "venda.desconto_item", r.AutorizadoPorId,
            "Dar desconto no item exige a liberação de um supervisor.");
        var limite = Permissao.Limites(db, operador).Item1;
        if (comDesconto.Any(l => l.DescontoManual / (l.Total + l.DescontoManual) * 100m > limite))
        {
            var quemD = Supervisor.Exigir(db, r.AutorizadoPorId, $"Desconto no item acima de {limite:0.##}% exige liberação do supervisor.");
            aviso.Add($"desconto no item · liberado por {quemD.Nome}");
        }
        return aviso;
    }

    /// <summary>A venda inteira numa transação, repetida se outra transação disputou as mesmas linhas.</summary>
    private static Venda Executar(Ordem o) => FalhaBanco.RepetirSeConcorrente(() => ExecutarUmaVez(o));

    private static Venda ExecutarUmaVez(Ordem o)
    {
        var itensDigitados = o.Itens;
        var r = o.Requisicao;
        // Duplicates removed and ids sorted, so locks are taken in a fixed order. The count check
        // below relies on the duplicates being gone.
        var abastecimentoIds = o.AbastecimentoIds.Distinct().OrderBy(i => i).ToArray();
        // An empty typed cart is valid when an order or fuel dispensings bring the items.
        if (itensDigitados.Count == 0 && o.PedidoId is null && (abastecimentoIds.Length == 0))
            throw new RegraNegocioException("Adicione ao menos um item à venda.");
        if (itensDigitados.Any(i => i.Quantidade <= 0))
            throw new RegraNegocioException("Há item com quantidade inválida.");
        if (itensDigitados.Any(i => i.PrecoInformado < 0 || i.TotalFixo < 0))
            throw new RegraNegocioException("Há item com preço inválido.");
        if (o.Desconto < 0) throw new RegraNegocioException("Desconto inválido.");
        var desconto = Math.Round(o.Desconto, 2);

        using var db = Banco.Criar();
        using var transacao = db.Database.BeginTransaction();

        // A venda trava o caixa que lhe couber, não o primeiro aberto hoje.
        var caixa = CaixaServico.Travar(db, o.CaixaId);
        // Uma venda que caiu na volta reconfere a chave de novo, já com o caixa travado.
        if (r is not null && JaGravada(db, r.Chave, o.Hash!) is { } jaFeita) return jaFeita;
        CaixaServico.ExigirAberto(caixa);

        var operador = db.Usuarios.Find(o.UsuarioId) ?? throw new RegraNegocioException("Usuário não encontrado.");

        // Pedido travado e relido aqui dentro.
        Pedido? pedido = null;
        var itensPedido = new List<PedidoItem>();
        if (o.PedidoId is { } pid)
        {
            pedido = OrdemTravas.Pedidos(db, [pid]).SingleOrDefault() ?? throw new RegraNegocioException("Pedido não encontrado.");
            if (!pedido.EmAberto)
                throw new RegraNegocioException(pedido.Status == StatusPedido.Finalizado
                    ? "Este pedido/comanda já foi pago." : "Este pedido/comanda foi cancelado.");
            // Any order payment not fully refunded means part was already received, which this
            // path does not support.
            if (db.PedidoPagamentos.AsNoTracking().Any(x => x.PedidoId == pid && x.Valor > x.ValorEstornado))
                throw RecursoIndisponivel.Erro("Cobrança de pedido com parte já recebida");
            itensPedido = db.PedidoItens.Include(i => i.Complementos)
                .Where(i => i.PedidoId == pid && i.Status != StatusItemPedido.Cancelado).OrderBy(i => i.Id).ToList();
            if (itensPedido.Count == 0 && itensDigitados.Count == 0 && abastecimentoIds.Length == 0)
                throw new RegraNegocioException("Este pedido não tem itens para cobrar.");
        }

        // Abastecimento travado: dois caixas não cobram o mesmo combustível.
        var abastecimentos = new List<Abastecimento>();
        var bicos = new Dictionary<int, Bico>();
        if (abastecimentoIds.Length > 0)
        {
            abastecimentos = OrdemTravas.Abastecimentos(db, abastecimentoIds);
            if (abastecimentos.Count != abastecimentoIds.Length)
                throw new RegraNegocioException("Abastecimento não encontrado.");
            if (abastecimentos.FirstOrDefault(a => a.Status != StatusAbastecimento.Pendente) is { } jaCobrado)
                throw new RegraNegocioException($"O abastecimento nº {jaCobrado.Id} não está mais pendente (já foi cobrado ou cancelado).");
            // Sem tracking: a venda termina com um SaveChanges e o EF não pode tocar no bico.
            var idsBico = abastecimentos.Select(a => a.BicoId).Distinct().ToList();
            // Untracked on purpose: the two SaveChanges below must not write to the nozzle or
            // tank.
            bicos = db.Bicos.AsNoTracking().Include(b => b.Tanque).Where(b => idsBico.Contains(b.Id))
                .ToDictionary(b => b.Id);
            if (bicos.Count != idsBico.Count || bicos.Values.Any(b => b.Tanque is null))
                throw new RegraNegocioException("Bico ou tanque do abastecimento não encontrado.");
        }

        var itens = itensDigitados.Select(i => i.ProdutoId)
            .Concat(itensPedido.Select(i => i.ProdutoId)).Concat(abastecimentos.Select(a => bicos[a.BicoId].Tanque.ProdutoId))
            .Distinct().ToList();
        // The lock covers every product involved, including complements and the explosion
        // components. Stock read after this cannot be changed by a concurrent sale.
        var idsEnvolvidos = Explosao.IdsEnvolvidos(db, itens.Concat(itensPedido.SelectMany(i => i.Complementos)
            .Where(c => c.ProdutoId.HasValue).Select(c => c.ProdutoId!.Value)), []);
        var produtos = MotorEstoque.Travar(db, idsEnvolvidos);
        // Only sold products are checked here; components come from the explosion.
        if (itens.Any(i => !produtos.ContainsKey(i)))
            throw new RegraNegocioException("Produto não encontrado.");
        foreach (var p in itens.Select(i => produtos[i]))
        {
            if (!p.Ativo) throw new RegraNegocioException($"\"{p.Nome}\" está inativo.");
            if (p.Tipo == TipoProduto.GradePai)
                throw new RegraNegocioException($"Escolha a cor ou o tamanho de \"{p.Nome}\".");
            if (p.Tipo == TipoProduto.Insumo)
                throw new RegraNegocioException($"\"{p.Nome}\" é ingrediente e não é vendido.");
        }

        var linhas = LinhasDaOrigem(itensPedido, abastecimentos, bicos, produtos);
        var subOrigem = linhas.Sum(l => l.Item.Total);
        var taxaEntrega = Math.Round(pedido?.TaxaEntrega ?? 0, 2);
        var descPedido = Math.Round(pedido?.Desconto ?? 0, 2);
        // O cliente escolhido na tela vale; sem ele, o que veio do pedido ou do abastecimento.
        var clienteId = o.ClienteId ?? pedido?.ClienteId
            ?? abastecimentos.Select(a => a.ClienteId).FirstOrDefault(c => c.HasValue);

        var avulsos = new List<string>();
        // The generic product id is looked up only when a typed item has a free description or an
        // involved product uses a reserved code. Otherwise it stays null and no line counts as a
        // free-text item.
        int? avulso = !itensDigitados.Any(i => i.DescricaoAvulsa is not null)
            && !produtos.Values.Any(p => ItemAvulso.CodigoEhReservado(p.Codigo))
                ? null : ItemAvulso.ProdutoId(db);
        ConferirAvulsos(itensDigitados, avulso);
        // restoTotal is everything except the typed items: origin subtotal + delivery fee − order
        // discount − screen discount. Example: 40 + 5 − 2 − 3 = 40. With typed items at 60, the
        // total compared with the screen is 100.
        linhas.AddRange(LinhasDoCaixa(db, o, operador, produtos, clienteId, subOrigem + taxaEntrega - descPedido - desconto,
            avulsos, avulso));

        foreach (var li in linhas)
        {
            var p = produtos[li.Item.ProdutoId];
            // Cost per unit sold is the components' cost spread over the quantity, plus the
            // product's own cost when it controls stock. Example: 2 units using 3 parts at 1.50
            // gives 4.50 / 2 = 2.25 plus own cost.
            li.Partes = Explosao.Explodir(db, produtos, p, li.Item.Quantidade, li.Item.Total, li.Complementos);
            if (li.Partes.Count > 0)
                li.Item.CustoUnitario = Math.Round(li.Partes.Sum(x => x.Quantidade * x.CustoUnitario.GetValueOrDefault())
                    / li.Item.Quantidade + (MotorEstoque.Controla(p) ? p.PrecoCusto : 0m), 4);
        }
        // On the screen path, origin lines are left out of the stock check. They are applied
        // separately in BaixarEstoque.
        ConferirSaldo(db, linhas, produtos, r is not null);

        Cliente? cad = null;
        if (clienteId is { } idc)
            cad = OrdemTravas.Cliente(db, idc) ?? throw new RegraNegocioException("Cliente não encontrado.");

        var venda = new Venda
        {
            CaixaId = o.CaixaId, UsuarioId = o.UsuarioId,
            ClienteId = cad?.Id,
            Cliente = string.IsNullOrWhiteSpace(o.Cliente) ? (cad?.Nome ?? (string.IsNullOrWhiteSpace(pedido?.ClienteNome) ? null : pedido!.ClienteNome!.Trim()))
                : o.Cliente.Trim(),
            PedidoId = pedido?.Id,
        };
        venda.Cliente = venda.Cliente is null ? null : CaixaServico.Limitar(venda.Cliente, 100);
        if (r is not null)
        {
            venda.Chave                 = r.Chave;
            venda.HashConteudo          = o.Hash;
            venda.VendedorId            = r.VendedorId;
            venda.NumeroLocal           = Limpo(r.NumeroLocal, 30);
            venda.FeitaNoTerminalEm     = r.FeitaEm?.ToUniversalTime();
            venda.Observacao            = Limpo(r.Observacao, 300);
        }
        venda.Itens.AddRange(linhas.Select(l => l.Item));
        var subtotalItens = linhas.Sum(l => l.Item.Total);
        venda.Subtotal = subtotalItens + taxaEntrega;
        venda.TaxaEntrega = taxaEntrega;
        if (pedido is not null) venda.PedidosCobrados.Add(new VendaPedido { PedidoId = pedido.Id, ValorItens = subtotalItens });
        // Desconto da tela + desconto da comanda.
        if (desconto + descPedido > venda.Subtotal) throw new RegraNegocioException("O desconto é maior que o valor da venda.");
        venda.Desconto = desconto + descPedido;
        venda.Total = venda.Subtotal - venda.Desconto;

        Usuario? autorizouDesconto = null;
        if (desconto > 0)
        {
            // The permission check runs only on the screen path. The legacy path goes through the
            // percentage rule alone.
            if (r is not null) Permissao.Exigir(db, operador.Id, "venda.desconto", o.AutorizadoPorId,
                "Dar desconto exige a liberação de um supervisor.");
            var regras = PdvRegras.Ler(db);
            // On the screen path, the percentage cap is the operator's own limit instead of the
            // store rule.
            if (r is not null)
                regras = regras with { DescontoMaxPercentual = Permissao.Limites(db, operador).Item2 };
            // The percentage is measured after the order discount. Example: subtotal 100, order
            // discount 10, screen discount 9 gives 10% of 90.
            var subAntesDesconto = venda.Subtotal - descPedido;
            if (regras.DescontoExigeSupervisor(desconto, subAntesDesconto) && !Supervisor.Pode(operador))
                autorizouDesconto = Supervisor.Exigir(db, o.AutorizadoPorId,
                    $"Desconto acima de {regras.DescontoMaxPercentual:0.##}% exige liberação do supervisor.");
        }

        List<PagamentoNovo> entrada = o.Unico is { } unico
            ? new List<PagamentoNovo> { UnicoPeloTotal(unico.Forma, unico.Recebido, venda.Total) }
            : (o.Pagamentos ?? Array.Empty<PagamentoNovo>()).ToList();
        // The callback receives the list after change is removed and before any voucher balance is
        // spent. A refusal there leaves the vouchers untouched.
        var pagamentos = MontarPagamentos(db, entrada, venda.Total, pedido is not null || abastecimentos.Count > 0,
            formas =>
            {
                if (!formas.Any(p => FormaPagamentoRegras.ExigeCliente(p.Forma))) return;
                if (cad is null) throw new RegraNegocioException("Na venda fiado, escolha o cliente.");
                var aPrazo = formas.Where(p => FormaPagamentoRegras.EhPrazo(p.Forma)).ToList();
                if (aPrazo.Count > 0)
                    Creditos.Atual.ValidarLimite(db, cad, aPrazo.Sum(p => p.Valor), o.UsuarioId, o.AutorizadoPorId);
            });
        // The sale's form is the largest payment; on a tie, the earlier one stays.
        venda.FormaPagamento = pagamentos.Count == 0 ? FormaPagamento.Dinheiro
            : pagamentos.Aggregate((a, b) => b.Valor > a.Valor ? b : a).Forma;
        var recebidos = pagamentos.Where(p => p.Forma == FormaPagamento.Dinheiro).ToList();
        // Sums what was handed over in cash, not what stayed. Null when there is no cash payment.
        venda.ValorRecebido = recebidos.Count > 0 ? recebidos.Sum(p => p.ValorRecebido ?? p.Valor) : null;
        venda.Troco = pagamentos.Sum(p => p.Troco);
        venda.Pagamentos.AddRange(pagamentos);

        db.Vendas.Add(venda);
        // The first save generates the item ids that components, lots and stock movements refer
        // to.
        db.SaveChanges();

        BaixarEstoque(db, venda, linhas, produtos, o.UsuarioId, r is not null);

        // Pedido e abastecimentos fecham dentro da mesma transação da venda.
        if (pedido is not null)
        {
            pedido.Status = StatusPedido.Finalizado; pedido.VendaId = venda.Id; pedido.FechadoEm = DateTime.UtcNow;
            pedido.AtualizadoEm = DateTime.UtcNow;
            Auditoria.Registrar(db, o.UsuarioId, "Pedido cobrado",
                $"Pedido {pedido.Id} ({pedido.Tipo} {pedido.Identificador ?? pedido.Senha?.ToString()}) · venda {venda.Id} · {venda.Total:N2}");
        }
        foreach (var a in abastecimentos)
        {
            a.Status = StatusAbastecimento.Finalizado; a.VendaId = venda.Id; a.AtualizadoEm = DateTime.UtcNow;
        }
        if (abastecimentos.Count > 0)
            Auditoria.Registrar(db, o.UsuarioId, "Abastecimentos cobrados",
                $"Venda {venda.Id} · abastecimentos {string.Join(", ", abastecimentos.Select(a => a.Id))}");
        if (autorizouDesconto is not null)
            Auditoria.Registrar(db, o.UsuarioId, "Desconto liberado",
                $"Venda {venda.Id} · desconto {desconto:N2} sobre {venda.Subtotal - descPedido:N2} · liberado por {autorizouDesconto.Nome}");
        if (avulsos.Count > 0)
            Auditoria.Registrar(db, o.UsuarioId, "Preço alterado na venda", $"Venda {venda.Id} · {string.Join(" · ", avulsos)}");
        if (pagamentos.Any(p => p.Forma == FormaPagamento.ValeTroca))
            Auditoria.Registrar(db, o.UsuarioId, "Vale-troca utilizado",
                $"Venda {venda.Id} · " + string.Join(", ", pagamentos.Where(p => p.Forma == FormaPagamento.ValeTroca).Select(p => $"vale {p.ValeTrocaId}: {p.Valor:N2}")));
        // A venda com itens da tela já avisou o caixa na consulta do horário.
        if (r is null || itensDigitados.Count == 0) Eventos.Publicar(db, "caixa", EventoVenda(venda.CaixaId));
        // These hooks run after the ids exist and before the final save, so a failure rolls back
        // the whole sale with them.
        PrecificacaoServico.RegistrarUso(db, venda); // o promocional de uso único só se gasta numa venda que gravou
        EntregaVenda.Criar(db, venda, r?.Entrega, o.UsuarioId); // a entrega da requisição, cobrada na mesma grava
        GanchosVenda.Pacote.Criar(db, venda);
        GanchosVenda.Comissao.Gerar(db, venda);
        Fidelidade.Atual.Creditar(db, venda);
        db.SaveChanges();
        transacao.Commit();

        return venda;
    }

    /// <summary>O produto vai para a linha como está no catálogo: unidade e custo vêm do cadastro.</summary>
    /// <param name="daOrigem">A linha veio do pedido ou do abastecimento.</param>
    private static LinhaVenda Linha(Produto p, string descricao, decimal qtd, decimal preco, decimal total,
        bool daOrigem, IReadOnlyList<PedidoItemComplemento>? complementos = null) => new()
    {
        Item = new VendaItem
        {
            ProdutoId   = p.Id,
            Descricao   = CaixaServico.Limitar(descricao, 120),
            Unidade     = p.Unidade,
            Quantidade  = qtd,
            PrecoUnitario = Math.Round(preco, 4),
            Total       = Math.Round(total, 2),
            CustoUnitario = p.PrecoCusto,
        },
        DaOrigem = daOrigem,
        Complementos = complementos ?? Array.Empty<PedidoItemComplemento>(),
    };

    /// <summary>Os itens do pedido e os abastecimentos, com o preço que já vinha gravado neles.</summary>
    private static List<LinhaVenda> LinhasDaOrigem(List<PedidoItem> itensPedido, List<Abastecimento> abastecimentos,
        Dictionary<int, Bico> bicos, Dictionary<int, Produto> produtos)
    {
        var linhas = new List<LinhaVenda>();
        foreach (var i in itensPedido)
        {
            var p = produtos[i.ProdutoId];
            var linha = Linha(p, string.IsNullOrWhiteSpace(i.Descricao) ? p.Nome : i.Descricao, i.Quantidade,
                i.PrecoUnitario, i.Total, daOrigem: true, complementos: i.Complementos);
            // With no table price recorded on the order item, the unit price stands in as the
            // table price.
            linha.Item.PrecoTabela = i.PrecoTabela > 0 ? i.PrecoTabela : linha.Item.PrecoUnitario;
            linha.Item.DescontoPromocao = i.DescontoPromocao;
            linha.Item.OrigemPreco = i.OrigemPreco;
            linha.Item.PromocaoId = i.PromocaoId;
            linha.Item.CodigoId = i.CodigoId;
            linha.Item.PedidoItemId = i.Id;
            linha.Item.ParaViagem = i.ParaViagem;
            linhas.Add(linha);
        }

        // O abastecimento traz litros, preço e total; a tabela do produto entra como preço de tabela.
        foreach (var a in abastecimentos)
        {
            var bico = bicos[a.BicoId];
            var p = produtos[bico.Tanque.ProdutoId];
            var linha = Linha(p, $"{p.Nome} · bico {bico.Numero}", a.Litros, a.PrecoLitro, a.Total, daOrigem: true);
            linha.Item.PrecoTabela = Math.Round(p.PrecoVenda, 4);
            linhas.Add(linha);
        }
        return linhas;
    }

    /// <summary>
    /// O que o operador acrescentou no caixa, na ordem em que digitou, ou o que o PDV lançou como item avulso: o que
    /// tem id no catálogo baixa pelo produto, e o que veio da entrada avulsa baixa pelo genérico.
    /// </summary>
    /// <param name="clienteId">O cliente da venda: a promoção pode ser de um cliente só.</param>
    private static List<LinhaVenda> LinhasDoCaixa(AppDbContext db, Ordem o, Usuario operador,
        Dictionary<int, Produto> produtos, int? clienteId, decimal restoTotal, List<string> liberacoes, int? avulso)
    {
        var r = o.Requisicao;
        var linhas = new List<LinhaVenda>();
        if (o.Itens.Count == 0)
        {
            // O operador viu o total antes de cobrar a comanda sem itens: se já mudou, ele tem que decidir.
            if (r?.TotalEsperado is { } visto && visto != restoTotal)
                throw new PrecoMudouException("O valor do pedido ou abastecimento mudou. Carregue de novo.", restoTotal,
                    new ResultadoPreco(Array.Empty<LinhaPrecificada>(), 0, 0, 0, Array.Empty<string>(), DateTime.UtcNow));
            return linhas;
        }
        var ids = Linhas(o.Itens);
        // Only the screen path uses the server clock and notifies the caixa. The legacy path
        // prices with the application clock.
        var modulo = r is null ? DateTime.UtcNow : HoraServidorAvisando(db, o.CaixaId);
        var dados = PrecificacaoServico.Carregar(db, ids, Contexto(clienteId, modulo));
        if (r is not null) ConferirEmbalagens(o.Itens, dados);
        var resultado = MotorPreco.Calcular(dados, ids, Contexto(clienteId, modulo));
        if (r is not null)
        {
            resultado = ConferirTotal(db, r, ids, resultado, dados, restoTotal + resultado.Subtotal, out var mantido);
            if (mantido) liberacoes.Add($"cobrado o total mostrado ({r.TotalEsperado:N2})");
            liberacoes.AddRange(ConferirPermissoes(db, r, operador, resultado, id => ResolvedorCodigo.Pesavel(produtos[id]), avulso));
        }
        foreach (var l in resultado.Linhas)
        {
            var solicitado = o.Itens[l.Indice];
            var p = produtos[solicitado.ProdutoId];
            // antiga is true on the legacy path, which skips the zero-value check and the
            // typed-total exemption.
            ConferirEtiqueta(p, solicitado, l, antiga: r is null);
            var eAvulso = p.Id == avulso;
            var linha = Linha(p, eAvulso ? ItemAvulso.Descricao(solicitado.DescricaoAvulsa) : p.Nome,
                solicitado.Quantidade, l.PrecoUnitario, l.Total, daOrigem: false);
            if (eAvulso) linha.Item.CustoUnitario = null; // item avulso sem custo
            linha.Item.PrecoTabela = l.PrecoTabela;
            linha.Item.Desconto = l.DescontoManual;
            linha.Item.DescontoPromocao = l.DescontoPromocao;
            linha.Item.OrigemPreco = l.Origem;
            linha.Item.PromocaoId = l.PromocaoId;
            linha.Item.EtiquetaRebaixaId = solicitado.EtiquetaRebaixaId;
            linha.Item.CodigoId = solicitado.CodigoId;
            linha.Item.QuantidadeVendida = solicitado.QuantidadeEmbalagem;
            linha.Item.UnidadeVendida = solicitado.CodigoId is { } cid && dados.Codigos.TryGetValue(cid, out var codigo) ? codigo.Sigla : null;
            // O do item é o vendedor de quem passou a etiqueta; sem ele, o da tela.
            linha.Item.VendedorId = solicitado.VendedorId ?? r?.VendedorId;
            linha.Item.Observacao = eAvulso ? null : Limpo(solicitado.Observacao, 200);
            linha.Item.ParaViagem = solicitado.ParaViagem || r?.ParaViagem == true;
            linhas.Add(linha);
        }
        return linhas;
    }

    /// <summary>
    /// O item avulso só passa com o produto genérico ligado na loja, com valor e com uma descrição que caiba no cupom.
    /// </summary>
    private static void ConferirAvulsos(IReadOnlyList<ItemVenda> itens, int? avulso)
    {
        foreach (var digitado in itens.Where(i => i.DescricaoAvulsa is not null || i.ProdutoId == avulso))
        {
            if (avulso is not { } id)
                throw new RegraNegocioException("O item avulso está desligado nesta loja. Cadastre o produto para vender.");
            if (digitado.ProdutoId != id)
                throw new RegraNegocioException("Item avulso inválido. Lance de novo.");
            // Needs a positive unit price or a positive fixed total; one of them is enough.
            if (digitado.PrecoInformado is not > 0 && digitado.TotalFixo is not > 0)
                throw new RegraNegocioException("Informe o valor do item avulso.");
            if (digitado.DescricaoAvulsa is { Length: > 240 })
                throw new RegraNegocioException("A descrição do item avulso é longa demais.");
        }
    }

    /// <summary>A quantidade do código tem que bater com o que a embalagem vale no cadastro: o código diz o tanto.</summary>
    private static void ConferirEmbalagens(IReadOnlyList<ItemVenda> itens, DadosPreco dados)
    {
        foreach (var digitado in itens.Where(i => i.CodigoId.HasValue))
        {
            if (!dados.Codigos.TryGetValue(digitado.CodigoId!.Value, out var codigo) || codigo.ProdutoId != digitado.ProdutoId || !codigo.Venda)
                throw new RegraNegocioException("O código da embalagem não vale mais para este produto. Leia de novo.");
            // O fator é decimal: confere arredondado em quatro casas, não igualdade dura.
            if (digitado.QuantidadeEmbalagem is { } qtd && Math.Round(qtd * codigo.Fator, 4) != Math.Round(digitado.Quantidade, 4))
                throw new RegraNegocioException("A quantidade não confere com a embalagem. Leia de novo.");
        }
    }

    /// <summary>
    /// O total da etiqueta tem que conferir com a quantidade e o preço, dentro da tolerância de arredondamento.
    /// </summary>
    private static void ConferirEtiqueta(Produto p, ItemVenda i, LinhaPrecificada l, bool antiga)
    {
        if (i.TotalFixo is not { } fixo) return;
        if (!antiga && fixo <= 0) throw new RegraNegocioException($"Etiqueta de \"{p.Nome}\" com valor zero.");
        // Quantity 1, no unit price and not weighable is a total typed by the operator. It is not
        // checked against the table.
        if (!antiga && i.PrecoInformado is null && i.Quantidade == 1 && !ResolvedorCodigo.Pesavel(p))
            return; // não viria pelo código de barras nem pela etiqueta: o operador digitou o total
        var preco = i.PrecoInformado ?? l.PrecoTabela;
        // Compares with quantity × price rounded to cents, allowing MotorPreco's tolerance for
        // that price.
        if (Math.Abs(fixo - Math.Round(i.Quantidade * preco, 2)) > MotorPreco.ToleranciaEtiqueta(preco))
            throw new RegraNegocioException($"O valor da etiqueta de \"{p.Nome}\" não confere com o peso e o preço.");
    }

    /// <summary>
    /// Etiqueta de produto que não se pesa, com valor fora do preço de tabela além da tolerância de arredondamento.
    /// </summary>
    internal static bool EtiquetaForaDoPreco(ItemVenda i, LinhaPrecificada l, bool pesavel)
        => i.TotalFixo is { } fixo && !pesavel && l.PrecoTabela > 0 && l.Origem == OrigemPreco.TotalFixo
           && Math.Abs(fixo - Math.Round(i.Quantidade * l.PrecoTabela, 2)) > MotorPreco.ToleranciaEtiqueta(l.PrecoTabela);

    /// <summary>
    /// É aqui que o caixa descobre, no mesmo banco que vai gravar, que outra venda levou o estoque entre a checagem da
    /// tela e o "Finalizar".
    /// </summary>
    private static void ConferirSaldo(AppDbContext db, List<LinhaVenda> linhas, Dictionary<int, Produto> produtos,
        bool forcarOrigem)
    {
        // Quantities are summed per product across lines and components. Example: two lines of 3
        // plus a component of 1 need 7; with 6 available, this fails unless the product accepts
        // negative stock.
        foreach (var g in linhas.Where(l => !forcarOrigem || !l.DaOrigem).SelectMany(l => l.Consumo(produtos))
                                .GroupBy(x => x.ProdutoId))
        {
            var p = produtos[g.Key];
            var necessario = g.Sum(x => x.Quantidade);
            var disponivel = p.EstoqueAtual - p.EstoqueIndisponivel;
            if (necessario > disponivel && !MotorEstoque.AceitaNegativo(db, p))
                throw new RegraNegocioException($"Estoque insuficiente de \"{p.Nome}\": vendendo {necessario:0.###}, saldo {disponivel:0.###} {p.Unidade}.");
        }
    }

    /// <summary>Grava os componentes de cada item, baixa o estoque e guarda os lotes que cada item consumiu.</summary>
    private static void BaixarEstoque(AppDbContext db, Venda venda, List<LinhaVenda> linhas,
        Dictionary<int, Produto> produtos, int usuarioId, bool forcarOrigem)
    {
        // l.Item.Id is only valid because the sale was saved before this call.
        foreach (var l in linhas)
            db.VendaItemComponentes.AddRange(l.Partes.Select(x => new VendaItemComponente
            {
                VendaItemId = l.Item.Id, ProdutoId = x.ProdutoId, Quantidade = x.Quantidade,
                CustoUnitario = x.CustoUnitario, ValorRateado = x.ValorRateado,
            }));
        // Cada lote consumido vira uma linha em VendaItemLote: o cancelamento e a devolução sabem qual lote cada baixa tirou.
        foreach (var par in linhas.GroupBy(l => forcarOrigem && l.DaOrigem).OrderByDescending(g => g.Key))
        {
            var resultado = MotorEstoque.Aplicar(db, produtos, Saidas(venda, par, produtos), usuarioId, origem: "Venda", forcarNegativo: par.Key);
            db.VendaItemLotes.AddRange(resultado.Lotes.Where(x => x.VendaItemId is not null)
                .GroupBy(x => (x.VendaItemId, x.ProdutoId, x.LoteId)).Select(g => new VendaItemLote
                {
                    VendaItemId = g.Key.VendaItemId!.Value, ProdutoId = g.Key.ProdutoId, LoteId = g.Key.LoteId,
                    Quantidade = g.Sum(x => x.Quantidade),
                }));
        }
    }

    /// <summary>Um movimento por produto, e por item quando o produto controla lote.</summary>
    private static List<MovimentoLote> Saidas(Venda venda, IEnumerable<LinhaVenda> linhas, Dictionary<int, Produto> produtos)
        => linhas.SelectMany(l => l.Consumo(produtos)
                .Select(x => (x.ProdutoId, x.Quantidade, ItemId: produtos[x.ProdutoId].ControlaLote ? l.Item.Id : (int?)null)))
            .GroupBy(x => (x.ProdutoId, x.ItemId))
            .OrderBy(x => x.Key.ProdutoId).ThenBy(x => x.Key.ItemId)
            .Select(g => new MovimentoLote(g.Key.ProdutoId, TipoMovimento.Saida, g.Sum(x => x.Quantidade))
            {
                Documento = $"Venda {venda.Id}", VendaItemId = g.Key.ItemId,
            }).ToList();

    /// <summary>
    /// O que volta ao estoque quando <paramref name="quantidade"/> do item retorna: o próprio item e a parte de cada
    /// componente proporcional, descontado o que já voltou antes.
    /// </summary>
    internal static List<(int ProdutoId, decimal Quantidade)> Retorno(IEnumerable<VendaItemComponente> componentes,
        VendaItem item, decimal jaVoltou, decimal quantidade)
    {
        var pedido = new List<(int ProdutoId, decimal Quantidade)> { (item.ProdutoId, quantidade) };
        foreach (var c in componentes.Where(c => c.VendaItemId == item.Id).OrderBy(c => c.ProdutoId))
        {
            // Each share is worked out from cumulative quantities and capped at the item's
            // quantity, so rounding never drifts. Example: item of 3 with a component of 1.
            // Returning 1 at a time gives 0.3333, 0.3334 and 0.3333, which adds up to exactly 1.
            decimal Da(decimal q) => item.Quantidade > 0 ? Math.Round(c.Quantidade * Math.Min(q, item.Quantidade) / item.Quantidade, 4) : 0;
            var falta = Da(jaVoltou + quantidade) - Da(jaVoltou);
            if (falta > 0) pedido.Add((c.ProdutoId, falta));
        }
        return pedido;
    }

    /// <summary>Os componentes gravados dos itens da venda.</summary>
    internal static List<VendaItemComponente> Componentes(AppDbContext db, Venda venda)
    {
        var ids = venda.Itens.Select(i => i.Id).ToList();
        return db.VendaItemComponentes.AsNoTracking().Where(c => ids.Contains(c.VendaItemId)).ToList();
    }

    /// <summary>Os produtos que esta venda baixou. Um recebimento depois da venda não devolve estoque que esta venda nunca tirou.</summary>
    internal static HashSet<int> Baixados(AppDbContext db, Venda venda, IEnumerable<int> produtoIds)
    {
        var ids = produtoIds.Distinct().ToList();
        var documento = $"Venda {venda.Id}";
        // The search starts 10 minutes before the sale was created. Movements are matched by the
        // "Venda {id}" document text, origin and type.
        var desde = venda.CriadoEm.AddMinutes(-10);
        return db.MovimentosEstoque.AsNoTracking()
            .Where(m => ids.Contains(m.ProdutoId) && m.CriadoEm >= desde && m.Documento == documento && m.Origem == "Venda" && m.Tipo == TipoMovimento.Saida)
            .Select(m => m.ProdutoId).Distinct().ToHashSet();
    }

    /// <summary>O que esta venda já baixou por lote, a partir do que ela gravou ao vender.</summary>
    internal static HashSet<(int ItemId, int ProdutoId)> ComLote(AppDbContext db, Venda venda)
    {
        var ids = venda.Itens.Select(i => i.Id).ToList();
        var lotes = db.VendaItemLotes.AsNoTracking().Where(l => ids.Contains(l.VendaItemId))
            .Select(l => new { l.VendaItemId, l.ProdutoId }).Distinct().AsEnumerable();
        return lotes.Select(l => (l.VendaItemId, l.ProdutoId)).ToHashSet();
    }

    /// <summary>O pagamento único pelo total: em dinheiro, o recebido tem que cobrir o total.</summary>
    private static PagamentoNovo UnicoPeloTotal(FormaPagamento forma, decimal? recebido, decimal total)
    {
        // Only cash uses the amount received. With none given in cash, exactly the total was
        // received.
        if (forma != FormaPagamento.Dinheiro) return new PagamentoNovo(forma, total, null);
        var valorRecebido = recebido ?? total;
        if (valorRecebido < total) throw new RegraNegocioException("Valor recebido é menor que o total.");
        return new PagamentoNovo(forma, total, valorRecebido);
    }

    /// <summary>
    /// Valida os pagamentos, tira o troco do dinheiro, baixa o saldo dos vales-troca e monta as linhas de
    /// <see cref="VendaPagamento"/>.
    /// </summary>
    /// <remarks>O saldo é travado, relido e gasto aqui dentro: a venda que perde a corrida é a que volta para o operador.</remarks>
    private static List<VendaPagamento> MontarPagamentos(AppDbContext db, List<PagamentoNovo> entrada, decimal total,
        bool temOrigem, Action<IReadOnlyList<PagamentoNovo>> conferir)
    {
        if (entrada.Any(p => p.Valor < 0 || p.ValorRecebido < 0))
            throw new RegraNegocioException("Há pagamento com valor inválido.");
        if (entrada.Any(p => !FormaPagamentoRegras.DisponivelNoPdv(p.Forma)))
            throw new RegraNegocioException("Forma de pagamento inválida.");
        if (entrada.Any(p => p.Forma == FormaPagamento.Sinal))
            throw RecursoIndisponivel.Erro("Crediário e sinal");
        // Rounds to cents and drops zero entries. When the total is zero, zero entries stay so a
        // form can still be recorded.
        var lista = entrada.Select(p => p with { Valor = Math.Round(p.Valor, 2), ValorRecebido = p.ValorRecebido is { } r ? Math.Round(r, 2) : null })
            .Where(p => p.Valor > 0 || total == 0).ToList();
        if (lista.Count == 0)
        {
            if (total > 0) throw new RegraNegocioException("Informe a forma de pagamento.");
            lista.Add(new PagamentoNovo(FormaPagamento.Dinheiro, 0, null));
        }
        // A zero total keeps just the first form, with value zero and nothing received.
        if (total == 0) // venda de cortesia não cobra mais do que zero
            lista = [lista[0] with { Valor = 0, ValorRecebido = null }];
        var soma = lista.Sum(p => p.Valor);
        if (soma < total)
            throw new RegraNegocioException($"Faltam {total - soma:C2} para completar o pagamento (total {total:C2})."
                + (temOrigem ? " Se a comanda/abastecimento foi alterado em outro computador, carregue de novo." : ""));
        if (soma > total)
        {
            var troco = soma - total;
            // Change must be covered by cash alone. Example: total 80, paid with card 90, is
            // refused.
            if (lista.Where(p => p.Forma == FormaPagamento.Dinheiro).Sum(p => p.Valor) < troco)
                throw new RegraNegocioException($"A soma dos pagamentos ({soma:C2}) passa do total ({total:C2}). Só pagamento em dinheiro pode ter troco."
                    + (temOrigem ? " Se a comanda/abastecimento foi alterado em outro computador, carregue de novo." : ""));
            // Change comes out of the last cash entries first, and ValorRecebido keeps what was
            // handed over. Example: total 80, paid cash 50 + card 20 + cash 20. Change of 10
            // leaves the last cash entry at 10 with 20 received.
            for (var i = lista.Count - 1; i >= 0 && troco > 0; i--)
                if (lista[i].Forma == FormaPagamento.Dinheiro && lista[i].Valor > 0)
                {
                    var tirar = Math.Min(lista[i].Valor, troco);
                    lista[i] = lista[i] with { Valor = lista[i].Valor - tirar, ValorRecebido = Math.Max(lista[i].ValorRecebido ?? lista[i].Valor, lista[i].Valor) };
                    troco -= tirar;
                }
            lista = lista.Where(p => p.Valor > 0).ToList();
        }
        conferir(lista);

        var codigos = lista.Where(p => p.Forma == FormaPagamento.ValeTroca).Select(p => ValeTrocaServico.Normalizar(p.CodigoVale)).ToList();
        if (codigos.Any(string.IsNullOrEmpty)) throw new RegraNegocioException("Informe o código do vale-troca.");
        var vales = new Dictionary<string, ValeTroca>();
        if (codigos.Count > 0)
        {
            var distintos = codigos.Distinct().ToList();
            // Ids are sorted before locking, matching the order used elsewhere.
            var ids = db.ValesTroca.AsNoTracking().Where(v => distintos.Contains(v.Codigo)).Select(v => v.Id).OrderBy(i => i).ToArray();
            foreach (var v in OrdemTravas.Vales(db, ids)) vales[v.Codigo] = v;
            foreach (var c in distintos)
            {
                if (!vales.TryGetValue(c, out var vale)) throw new RegraNegocioException($"Vale-troca {c} não encontrado.");
                ValeTrocaServico.ValidarUso(vale);
                // Repeated entries with the same code are added together, so splitting them cannot
                // spend more than the balance.
                var gasto = lista.Where(p => p.Forma == FormaPagamento.ValeTroca && ValeTrocaServico.Normalizar(p.CodigoVale) == c).Sum(p => p.Valor);
                if (gasto > vale.Saldo) throw new RegraNegocioException($"Saldo insuficiente no vale-troca {c}: disponível {vale.Saldo:C2}. Complete com outra forma de pagamento.");
                // The voucher is tracked after the lock, so the reduced balance is saved with the
                // sale.
                vale.Saldo -= gasto; vale.AtualizadoEm = DateTime.UtcNow;
            }
        }

        return lista.Select(p =>
        {
            var v = new VendaPagamento { Forma = p.Forma, Valor = p.Valor, Parcelas = 1 };
            switch (p.Forma)
            {
                case FormaPagamento.Dinheiro:
                    var recebido = Math.Max(p.ValorRecebido ?? p.Valor, p.Valor);
                    v.ValorRecebido = recebido; v.Troco = recebido - p.Valor;
                    break;
                case FormaPagamento.Debito: case FormaPagamento.Credito:
                    v.Bandeira = Limpo(p.Bandeira, 30); v.Autorizacao = Limpo(p.Autorizacao, 40);
                    if (p.Forma == FormaPagamento.Credito)
                    {
                        // Only credit takes instalments, from 1 to 24. Debit keeps 1.
                        if (p.Parcelas is < 1 or > 24) throw new RegraNegocioException("Parcelas do crédito devem ficar entre 1 e 24.");
                        v.Parcelas = p.Parcelas;
                    }
                    break;
                case FormaPagamento.Pix: case FormaPagamento.Cheque:
                    v.Autorizacao = Limpo(p.Autorizacao, 40);
                    break;
                case FormaPagamento.ValeTroca: v.ValeTrocaId = vales[ValeTrocaServico.Normalizar(p.CodigoVale)].Id; break;
            }
            return v;
        }).ToList();
    }

    private static string? Limpo(string? s, int max) => string.IsNullOrWhiteSpace(s) ? null : CaixaServico.Limitar(s.Trim(), max);
}
