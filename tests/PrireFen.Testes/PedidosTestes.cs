/*
 * Integration tests for the order service: comanda, table, counter, pickup and delivery orders
 * going through opening, items, kitchen sectors, status changes, payment at the point of sale and
 * business-rule refusals. Each test builds its own products and order numbers from fresh GUIDs or
 * random values, so tests can share one test database without colliding. The static helpers
 * NovoProduto, Numero and Cobrar are internal so other test classes can reuse them. Every call
 * passes the test database admin id as the acting user.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class PedidosTestes
{
    /// <summary>
    /// One service instance per test, since xUnit creates a new class instance for each test
    /// method.
    /// </summary>
    private readonly PedidoServico _s = new();
    private static int Uid => BancoDeTeste.Admin.Id;

    /// <summary>Produto criado pelo cadastro, com código único.</summary>
    internal static Produto NovoProduto(SetorPreparo setor, decimal preco = 10m, bool pesavel = false)
    {
        // Ten hex characters from a new GUID make the product code and name unique across runs.
        var id = Guid.NewGuid().ToString("N")[..10];
        // Stock policy NaoControlar lets orders take the product without any stock entry first.
        return new ProdutoServico().Salvar(new Produto
        {
            Codigo = "PD" + id, Nome = "Prato " + id, Unidade = "UN", PrecoVenda = preco, Setor = setor,
            Pesavel = pesavel, PoliticaEstoque = PoliticaEstoque.NaoControlar
        }, usuarioId: Uid);
    }

    /// <summary>
    /// Eight uppercase hex characters after "T"; the first test shows a lowercase copy of this
    /// number still finds the same comanda.
    /// </summary>
    internal static string Numero() => "T" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    private static ItemPedidoNovo Item(Produto p, decimal qtd = 1) => new(p.Id, qtd);

    /// <summary>
    /// The phone is random so the same customer is not matched across tests; the delivery fee of 5
    /// is added to every delivery total asserted below.
    /// </summary>
    private static DadosPedido Entrega() => new()
    {
        ClienteNome = "Ana Lima", Telefone = "11 9" + Random.Shared.Next(1000, 9999) + "-" + Random.Shared.Next(1000, 9999),
        Endereco = "Rua A, 1", TaxaEntrega = 5m
    };

    /// <summary>Cobra o pedido inteiro como o PDV cobra: só o pedido na requisição, pago em dinheiro.</summary>
    internal static Venda Cobrar(int pedidoId, decimal total)
    {
        // A register with a unique name is opened with zero float for each charge, and is closed
        // right after with exactly the cash received.
        var caixa = new CaixaServico().Abrir("PED-" + Guid.NewGuid().ToString("N")[..8], 0, Uid);
        // The sale carries only the order and one cash payment equal to the expected total, so the
        // amount handed over and the change are both zero; a new Chave per call keeps two charges
        // of the same order from being treated as one request.
        var venda = new VendaServico().Finalizar(new VendaRequisicao
        {
            Chave = Guid.NewGuid(), CaixaId = caixa.Id, UsuarioId = Uid, TotalEsperado = total,
            Pagamentos = [new PagamentoNovo(FormaPagamento.Dinheiro, total, total)],
            Pedidos = [new CobrancaPedido(pedidoId)]
        });
        new CaixaServico().Fechar(caixa.Id, total, null, Uid);
        return venda;
    }

    [Fact]
    public void Comanda_recebe_itens_cancela_um_passa_itens_a_outra_junta_e_renumera()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha);
        var num = Numero();
        // The same number typed again in lowercase returns the already open comanda rather than
        // opening another.
        var a = _s.AbrirOuContinuar(TipoPedido.Comanda, num, Uid);
        Assert.Equal(a.Id, _s.AbrirOuContinuar(TipoPedido.Comanda, num.ToLowerInvariant(), Uid).Id);
        var b = _s.AbrirOuContinuar(TipoPedido.Mesa, Numero(), Uid);
        // At the default price of 10 the three items are worth 10, 30 and 20.
        var itens = _s.AdicionarItens(a.Id, [Item(prod), Item(prod, 3), Item(prod, 2)], Uid).Itens;

        _s.CancelarItem(itens[2].Id, "lançado errado", Uid, Uid);
        _s.TransferirItens(a.Id, [itens[1].Id], b.Id, Uid);
        // After cancelling the 20 item and moving the 30 item to b, a keeps only 10 and b holds
        // 30.
        Assert.Equal(10m, _s.Obter(a.Id)!.Total);
        Assert.Equal(30m, _s.ListarAbertos().Single(p => p.Id == b.Id).Total);

        // Joining a into b moves a's remaining 10 over, giving b 40, and leaves a cancelled and
        // off the open list.
        _s.Juntar(a.Id, b.Id, Uid);
        Assert.Equal(StatusPedido.Cancelado, _s.Obter(a.Id)!.Status);
        Assert.Equal(40m, _s.Obter(b.Id)!.Total);
        Assert.DoesNotContain(_s.ListarAbertos(), p => p.Id == a.Id);

        var novo = Numero();
        // After renumbering, b is found as an open table under the new number.
        _s.AlterarIdentificador(b.Id, novo, Uid);
        Assert.Equal(b.Id, _s.ObterAberto(TipoPedido.Mesa, novo)!.Id);
    }

    [Fact]
    public void Delivery_anda_pelas_etapas_com_entregador_e_cancelado_para()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha, 30m);
        var p = _s.Abrir(TipoPedido.Delivery, null, Uid, dados: Entrega());
        _s.AdicionarItens(p.Id, [Item(prod)], Uid);
        Assert.Contains(_s.Listar(FiltroPedidos.PorSituacao("andamento")), x => x.Id == p.Id);

        // Avancar moves the first step, from the opening state to EmPreparo.
        Assert.Equal(StatusPedido.EmPreparo, _s.Avancar(p.Id, Uid).Status);
        Assert.Equal(StatusPedido.Pronto, _s.AlterarStatus(p.Id, StatusPedido.Pronto, Uid).Status);
        _s.DefinirEntregador(p.Id, "Beto", Uid);
        var saiu = _s.AlterarStatus(p.Id, StatusPedido.SaiuParaEntrega, Uid);
        // The total is the item at 30 plus the delivery fee of 5.
        Assert.Equal(("Beto", 35m), (saiu.Entregador, saiu.Total));
        Assert.Contains(_s.Listar(FiltroPedidos.PorSituacao("rota")), x => x.Id == p.Id);
        // Stepping back from SaiuParaEntrega to Pronto is allowed.
        Assert.Equal(StatusPedido.Pronto, _s.AlterarStatus(p.Id, StatusPedido.Pronto, Uid).Status);

        _s.Cancelar(p.Id, "cliente não atendeu", Uid, Uid);
        Assert.Equal(StatusPedido.Cancelado, _s.Obter(p.Id)!.Status);
        // Once cancelled, the order accepts neither a further step nor new items.
        Assert.Throws<RegraNegocioException>(() => _s.Avancar(p.Id, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(p.Id, [Item(prod)], Uid));
    }

    [Fact]
    public void Cozinha_ve_os_itens_por_setor_avanca_desfaz_e_marca_prontos()
    {
        var prato = NovoProduto(SetorPreparo.Cozinha, 25m);
        var suco = NovoProduto(SetorPreparo.Bar, 8m);
        var refri = NovoProduto(SetorPreparo.Balcao, 5m);
        // Each product sits in a different preparation sector, so the kitchen view can be filtered
        // per sector.
        var p = _s.Abrir(TipoPedido.Balcao, null, Uid, dados: new DadosPedido());
        _s.AdicionarItens(p.Id, [new ItemPedidoNovo(prato.Id, 2, "sem cebola"), Item(suco), Item(refri)], Uid);

        var cozinha = Assert.Single(_s.Cozinha(SetorPreparo.Cozinha), i => i.PedidoId == p.Id);
        Assert.Equal(("sem cebola", p.Id), (cozinha.Observacao, cozinha.Pedido!.Id));
        Assert.Equal(suco.Id, Assert.Single(_s.Cozinha(SetorPreparo.Bar), i => i.PedidoId == p.Id).ProdutoId);
        // With no sector filter only two of the three items show up; the one from the Balcao
        // sector is not among them.
        Assert.Equal(2, _s.Cozinha(null).Count(i => i.PedidoId == p.Id));

        // Starting one item puts the whole order into EmPreparo; moving the item back leaves it
        // Pendente again.
        Assert.Equal(StatusItemPedido.EmPreparo, _s.AvancarItem(cozinha.Id, Uid).Status);
        Assert.Equal(StatusPedido.EmPreparo, _s.Obter(p.Id)!.Status);
        Assert.Equal(StatusItemPedido.Pendente, _s.VoltarItem(cozinha.Id, Uid).Status);
        // Marking the kitchen sector ready affects one item, and the order stays EmPreparo because
        // the bar item is still pending.
        Assert.Equal(1, _s.MarcarProntos(p.Id, SetorPreparo.Cozinha, Uid));
        Assert.Equal(StatusPedido.EmPreparo, _s.Obter(p.Id)!.Status);
        // With no sector, the remaining bar item is marked, the order leaves the kitchen view and
        // becomes Pronto.
        Assert.Equal(1, _s.MarcarProntos(p.Id, null, Uid));
        Assert.DoesNotContain(_s.Cozinha(null), i => i.PedidoId == p.Id);
        Assert.Equal(StatusPedido.Pronto, _s.Obter(p.Id)!.Status);
    }

    [Fact]
    public void Pedido_sai_para_impressao_e_entra_na_lista_do_dia()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha, 12m);
        var c = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        _s.AdicionarItens(c.Id, [Item(prod, 2)], Uid);
        // Criar opens a delivery and adds its items in one call: 12 for the item plus 5 fee gives
        // the 17 asserted below.
        var d = _s.Criar(TipoPedido.Delivery, Entrega(), [Item(prod)], Uid);

        // o que a impressão lê: itens com produto, total e rótulo
        var impresso = _s.Obter(c.Id)!;
        // Two items at 12 give 24, and the item comes back with its product loaded so the print
        // can show its name.
        Assert.Equal((24m, prod.Nome), (impresso.Total, impresso.Itens.Single().Produto!.Nome));
        Assert.Equal($"Comanda {c.Identificador}", PedidoTexto.Rotulo(impresso));

        // o relatório do dia: todos os tipos de hoje, como a página pede
        var lista = _s.Listar(new FiltroPedidos { Tipos = Enum.GetValues<TipoPedido>(), De = DateTime.Today, Ate = DateTime.Today, Limite = 2000 });
        Assert.Contains(lista, p => p.Id == c.Id);
        Assert.Contains(lista, p => p.Id == d.Id && p.Total == 17m);
    }

    [Fact]
    public void Cobrar_pedido_no_pdv_liga_a_venda_e_marca_pago()
    {
        // Two items at 12.5 plus the 5 delivery fee give the 30 charged below.
        var prod = NovoProduto(SetorPreparo.Cozinha, 12.5m);
        var d = _s.Criar(TipoPedido.Delivery, Entrega(), [Item(prod, 2)], Uid);
        // o PDV traz o pedido com os produtos dos itens para a tela
        Assert.NotNull(Assert.Single(new PdvConsultaServico().ObterPedido(d.Id)!.Itens).Produto);

        var venda = Cobrar(d.Id, 30m);

        Assert.Equal((30m, 5m, d.Id), (venda.Total, venda.TaxaEntrega, venda.PedidoId));
        var pago = _s.Obter(d.Id)!;
        // Paying finalises the delivery order and links it to the sale, and each sale item points
        // back to its order item.
        Assert.Equal((StatusPedido.Finalizado, venda.Id), (pago.Status, pago.VendaId));
        Assert.Equal(pago.Itens.Single().Id, Assert.Single(venda.Itens).PedidoItemId);
        // A second charge of the same order is refused with a message saying it was already paid.
        var erro = Assert.Throws<RegraNegocioException>(() => Cobrar(d.Id, 30m));
        Assert.Contains("já foi pago", erro.Message);
    }

    // ---------------- regras ----------------

    [Fact]
    public void Numero_da_comanda_e_normalizado_e_nao_abre_nem_renumera_sobre_outra_aberta()
    {
        // A six-digit number that cannot start with zero, so stripping the padded zeros must give
        // back exactly n.
        var n = Random.Shared.Next(100_000, 999_999).ToString();
        // Leading spaces and zeros and a trailing carriage return are removed before the number is
        // stored.
        var c = _s.AbrirOuContinuar(TipoPedido.Comanda, " 00" + n + "\r", Uid);
        Assert.Equal(n, c.Identificador);
        Assert.Equal(c.Id, _s.AbrirOuContinuar(TipoPedido.Comanda, n, Uid).Id);
        // Abrir with "0" + n normalises to the same open number and is refused, as is renumbering
        // another comanda to it.
        Assert.Throws<RegraNegocioException>(() => _s.Abrir(TipoPedido.Comanda, "0" + n, Uid));
        var outra = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        Assert.Throws<RegraNegocioException>(() => _s.AlterarIdentificador(outra.Id, n, Uid));
        // A delivery order cannot be opened under a number, and a blank table number is refused.
        Assert.Throws<RegraNegocioException>(() => _s.AbrirOuContinuar(TipoPedido.Delivery, n, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.AbrirOuContinuar(TipoPedido.Mesa, " ", Uid));
    }

    [Fact]
    public void Dois_terminais_abrindo_o_mesmo_numero_ao_mesmo_tempo_caem_na_mesma_comanda()
    {
        var num = Numero();
        var ids = new System.Collections.Concurrent.ConcurrentBag<int>();
        // Six parallel calls with the same number must all get one comanda id, so opening has to
        // hold up under concurrent requests.
        Parallel.For(0, 6, _ => ids.Add(_s.AbrirOuContinuar(TipoPedido.Comanda, num, Uid).Id));
        Assert.Single(ids.Distinct());
    }

    [Fact]
    public void Transferir_e_juntar_so_valem_entre_comandas_abertas_e_sem_item_cancelado()
    {
        // SetorPreparo.Nenhum keeps the items out of any kitchen sector for this rule test.
        var prod = NovoProduto(SetorPreparo.Nenhum);
        var a = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        var b = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        var d = _s.Abrir(TipoPedido.Delivery, null, Uid, dados: Entrega());
        var itens = _s.AdicionarItens(a.Id, [Item(prod), Item(prod)], Uid).Itens;
        _s.CancelarItem(itens[0].Id, "engano", Uid, Uid);

        // A cancelled item cannot be moved, nor can items go to a delivery order, nor be taken
        // from a comanda that does not hold them.
        Assert.Throws<RegraNegocioException>(() => _s.TransferirItens(a.Id, [itens[0].Id], b.Id, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.TransferirItens(a.Id, [itens[1].Id], d.Id, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.TransferirItens(b.Id, [itens[1].Id], a.Id, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.Juntar(a.Id, d.Id, Uid));
        // Joining with a delivery order or with itself is refused; after a successful join a is
        // cancelled, so joining it again fails.
        Assert.Throws<RegraNegocioException>(() => _s.Juntar(a.Id, a.Id, Uid));
        _s.Juntar(a.Id, b.Id, Uid);
        Assert.Throws<RegraNegocioException>(() => _s.Juntar(a.Id, b.Id, Uid));
        // o item cancelado fica na origem; o outro passa
        Assert.Equal(itens[0].Id, Assert.Single(_s.Obter(a.Id)!.Itens).Id);
        Assert.Equal(itens[1].Id, Assert.Single(_s.Obter(b.Id)!.Itens).Id);
    }

    [Fact]
    public void Cancelar_item_ou_pedido_com_itens_exige_motivo_e_supervisor()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha);
        // An operator-profile user is needed so that cancelling requires a supervisor's release.
        var op = UsuariosTestes.Novo(PerfilUsuario.Operador);
        var c = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), op.Id);
        var item = _s.AdicionarItens(c.Id, [Item(prod)], op.Id).Itens[0];

        // A one-letter reason is refused outright, before any supervisor check.
        Assert.Throws<RegraNegocioException>(() => _s.CancelarItem(item.Id, "x", Uid, Uid));
        // The operator naming himself as supervisor, or no supervisor at all, raises
        // LiberacaoSupervisorException; naming the admin lets the cancel through.
        Assert.Throws<LiberacaoSupervisorException>(() => _s.CancelarItem(item.Id, "desistiu", op.Id, op.Id));
        Assert.Throws<LiberacaoSupervisorException>(() => _s.Cancelar(c.Id, "desistiu", op.Id, null));
        _s.CancelarItem(item.Id, "desistiu", op.Id, Uid);
        // An item already cancelled cannot be cancelled again.
        Assert.Throws<RegraNegocioException>(() => _s.CancelarItem(item.Id, "de novo", Uid, Uid));
        // sem item ativo o operador cancela sozinho
        _s.Cancelar(c.Id, "mesa vazia", op.Id, null);
        Assert.Equal(StatusPedido.Cancelado, _s.Obter(c.Id)!.Status);
    }

    [Fact]
    public void Fluxo_do_pedido_recusa_passos_fora_da_regra()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha);
        var d = _s.Abrir(TipoPedido.Delivery, null, Uid, dados: Entrega());
        // An order with no items cannot advance.
        Assert.Throws<RegraNegocioException>(() => _s.Avancar(d.Id, Uid));                        // sem itens
        _s.AdicionarItens(d.Id, [Item(prod)], Uid);
        // Finalizado and Cancelado cannot be set through AlterarStatus, and leaving for delivery
        // needs a driver name.
        Assert.Throws<RegraNegocioException>(() => _s.AlterarStatus(d.Id, StatusPedido.Finalizado, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.AlterarStatus(d.Id, StatusPedido.Cancelado, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.AlterarStatus(d.Id, StatusPedido.SaiuParaEntrega, Uid));
        // With a driver given in the same call, the delivery jumps straight to SaiuParaEntrega.
        Assert.Equal(StatusPedido.SaiuParaEntrega, _s.AlterarStatus(d.Id, StatusPedido.SaiuParaEntrega, Uid, "Caio").Status);
        // Going back two steps, from SaiuParaEntrega to EmPreparo, is refused.
        Assert.Throws<RegraNegocioException>(() => _s.AlterarStatus(d.Id, StatusPedido.EmPreparo, Uid));   // duas para trás
        // pronto/saiu: os itens acompanham o pedido
        Assert.Equal(StatusItemPedido.PedidoPronto, _s.Obter(d.Id)!.Itens.Single().Status);

        var b = _s.Abrir(TipoPedido.Balcao, null, Uid, dados: new DadosPedido());
        _s.AdicionarItens(b.Id, [Item(prod)], Uid);
        // A counter order can neither leave for delivery nor receive a driver.
        Assert.Throws<RegraNegocioException>(() => _s.AlterarStatus(b.Id, StatusPedido.SaiuParaEntrega, Uid, "Caio"));
        Assert.Throws<RegraNegocioException>(() => _s.DefinirEntregador(b.Id, "Caio", Uid));
        var c = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        _s.AdicionarItens(c.Id, [Item(prod)], Uid);
        // A comanda has no next status, so ProximoStatus returns null and Avancar is refused.
        Assert.Null(PedidoServico.ProximoStatus(_s.Obter(c.Id)!));
        Assert.Throws<RegraNegocioException>(() => _s.Avancar(c.Id, Uid));
    }

    [Fact]
    public void Itens_e_dados_invalidos_sao_recusados()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha, 20m);
        var c = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        // Quantity zero and a quantity with four decimal places are refused, while 0.612 passes in
        // the scale-label test.
        Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(c.Id, [Item(prod, 0)], Uid));
        Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(c.Id, [Item(prod, 1.2345m)], Uid));
        // A nonexistent product id and a complement not offered for the product are both refused.
        Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(c.Id, [new ItemPedidoNovo(-1, 1)], Uid));
        Assert.Contains("não disponível", Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(c.Id,
            [new ItemPedidoNovo(prod.Id, 1) { Complementos = [new ComplementoEscolhido(1)] }], Uid)).Message);
        // None of the refused calls leaves an item behind on the comanda.
        Assert.Empty(_s.Obter(c.Id)!.Itens);

        // A delivery needs customer data; the set with a three-digit phone is refused too, and
        // pickup with empty data is refused.
        Assert.Throws<RegraNegocioException>(() => _s.Abrir(TipoPedido.Delivery, null, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.Abrir(TipoPedido.Delivery, null, Uid, dados: new DadosPedido { ClienteNome = "Ana", Telefone = "123", Endereco = "Rua" }));
        Assert.Throws<RegraNegocioException>(() => _s.Abrir(TipoPedido.Retirada, null, Uid, dados: new DadosPedido()));
        // troco para tem de cobrir itens + taxa
        var troco = Entrega();
        troco.TrocoPara = 20m;
        Assert.Throws<RegraNegocioException>(() => _s.Criar(TipoPedido.Delivery, troco, [Item(prod)], Uid));
        // taxa de entrega só no delivery
        Assert.Equal(0m, _s.Abrir(TipoPedido.Retirada, null, Uid, dados: new DadosPedido { ClienteNome = "Ana", TaxaEntrega = 7 }).TaxaEntrega);
    }

    [Fact]
    public void Etiqueta_de_balanca_lanca_o_peso_e_o_valor_dela()
    {
        // código numérico de 5 dígitos, como a balança imprime
        var cod = Random.Shared.Next(70_000, 99_999).ToString();
        var kg = new ProdutoServico().Salvar(new Produto
        {
            Codigo = cod, Nome = "Queijo " + cod, Unidade = "KG", PrecoVenda = 40m, Pesavel = true,
            PoliticaEstoque = PoliticaEstoque.NaoControlar
        }, usuarioId: Uid);
        // The label value 2450 is read as 24.50 at the product's price of 40 per kilo.
        var etiqueta = EtiquetaBalanca.Montar(cod, 2450);   // R$ 24,50
        var lida = _s.LerEtiqueta(etiqueta)!;
        // 24.50 / 40 = 0.6125, kept as 0.612 with three decimals, while the total stays the
        // label's 24.50.
        Assert.Equal((kg.Id, 0.612m, 24.50m), (lida.Produto.Id, lida.Quantidade, lida.Total));

        var c = _s.AbrirOuContinuar(TipoPedido.Comanda, Numero(), Uid);
        // Passing the label with the item makes the item take the label's weight and value.
        var item = _s.AdicionarItens(c.Id, [new ItemPedidoNovo(kg.Id, lida.Quantidade, null, etiqueta)], Uid).Itens.Single();
        // The weighed item is created already PedidoPronto.
        Assert.Equal((0.612m, 24.50m, StatusItemPedido.PedidoPronto), (item.Quantidade, item.Total, item.Status));
        // An ordinary barcode starting with 789 is not read as a scale label.
        Assert.Null(_s.LerEtiqueta("7891234567895"));
        var outro = NovoProduto(SetorPreparo.Nenhum);
        // A label cannot be attached to an item of a different product.
        Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(c.Id, [new ItemPedidoNovo(outro.Id, 1, null, etiqueta)], Uid));
    }

    [Fact]
    public void Delivery_grava_o_cliente_e_reaproveita_pelo_telefone_e_nome()
    {
        var prod = NovoProduto(SetorPreparo.Cozinha);
        var dados = Entrega();
        // SalvarCliente asks the order to record the customer so the next order can reuse it.
        dados.SalvarCliente = true;
        var a = _s.Criar(TipoPedido.Delivery, dados, [Item(prod)], Uid);
        Assert.NotNull(a.ClienteId);
        // Extra spaces, different case and a +55 prefix still match the same customer by phone and
        // name.
        var b = _s.Criar(TipoPedido.Delivery, new DadosPedido
        {
            ClienteNome = "  ANA   lima ", Telefone = "+55 " + dados.Telefone, Endereco = "Rua Nova, 9", SalvarCliente = true
        }, [Item(prod)], Uid);
        Assert.Equal(a.ClienteId, b.ClienteId);
        // Searching by the last four phone digits finds the customer, now with the address from
        // the second order.
        var achado = Assert.Single(_s.BuscarClientesPorTelefone(dados.Telefone![^4..]), x => x.Id == a.ClienteId);
        Assert.Equal("Rua Nova, 9", achado.Endereco);
    }

    [Fact]
    public void Pedido_pago_no_caixa_segue_pelas_etapas_dos_itens_e_nao_muda_mais()
    {
        var prato = NovoProduto(SetorPreparo.Cozinha, 20m);
        var b = _s.Abrir(TipoPedido.Balcao, null, Uid, dados: new DadosPedido());
        _s.AdicionarItens(b.Id, [Item(prato)], Uid);
        // Paying a counter order before it is ready leaves it in progress.
        Cobrar(b.Id, 20m);

        var pago = _s.Obter(b.Id)!;
        // EtapaPago reports the stage a paid order is still in: Aberto right after payment, null
        // once delivered.
        Assert.Equal((StatusPedido?)StatusPedido.Aberto, PedidoServico.EtapaPago(pago));
        Assert.Contains(_s.Listar(FiltroPedidos.PorSituacao("andamento")), p => p.Id == b.Id);
        Assert.Contains(_s.Cozinha(SetorPreparo.Cozinha), i => i.PedidoId == b.Id);
        Assert.Equal(1, _s.MarcarProntos(b.Id, null, Uid));
        Assert.Contains(_s.Listar(FiltroPedidos.PorSituacao("prontos")), p => p.Id == b.Id);
        // The status text joins the paid mark with the current stage.
        Assert.Equal("Pago · pronto", PedidoTexto.Situacao(_s.Obter(b.Id)!));
        // Advancing from ready hands the order over and finalises it.
        var entregue = _s.Avancar(b.Id, Uid);
        Assert.Equal((StatusPedido.Finalizado, (StatusPedido?)null), (entregue.Status, PedidoServico.EtapaPago(entregue)));

        // A finalised order can no longer advance, be cancelled or take new items.
        Assert.Throws<RegraNegocioException>(() => _s.Avancar(b.Id, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.Cancelar(b.Id, "desistiu", Uid, Uid));
        Assert.Throws<RegraNegocioException>(() => _s.AdicionarItens(b.Id, [Item(prato)], Uid));
    }
}
