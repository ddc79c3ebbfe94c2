/*
 * Tests PDV sales end to end: each test opens its own cash register and creates fresh products
 * through the static helpers here. It then checks totals, change, stock moves and the register
 * summary. Finalizar is called with a VendaRequisicao whose Chave makes a resend return the saved
 * sale. A preview supplies TotalEsperado and MomentoPreco, so a price change in between can be
 * caught. Tests that switch on the loose-item product restore the configuration key in a finally
 * block.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Venda no PDV: o caixa, os itens, os pagamentos e o que a venda mexe (J10, J11, J14).</summary>
public class VendasTestes
{
    private static int Admin => BancoDeTeste.Admin.Id;

    /// <summary>Produto cadastrado como a janela de produto grava, com estoque inicial.</summary>
    internal static Produto Produto(decimal preco, decimal estoque = 10, string unidade = "UN")
    {
        // Makes sure the shared test database and its admin exist before anything is written.
        BancoDeTeste.Garantir();
        // A random suffix keeps product codes unique across tests and runs on the shared database.
        var codigo = "T3-" + Guid.NewGuid().ToString("N")[..10];
        return new ProdutoServico().Salvar(new Produto
        {
            Codigo = codigo, Nome = "Produto " + codigo, Unidade = unidade, Pesavel = unidade == "KG", PrecoVenda = preco, PrecoCusto = preco / 2, Ativo = true,
        }, ProdutoServico.CamposBasicos, estoque, Admin, "Desktop");
    }

    /// <summary>Caixa aberto num computador só deste teste.</summary>
    internal static Caixa AbrirCaixa(decimal troco = 100)
    {
        BancoDeTeste.Garantir();
        // A random computer name per test gives each test its own open register, so summaries
        // count only that test's sales.
        return new CaixaServico().Abrir("T3-" + Guid.NewGuid().ToString("N")[..8], troco, Admin);
    }

    /// <summary>A requisição que o F10 do PDV monta.</summary>
    internal static VendaRequisicao Requisicao(Caixa caixa, IReadOnlyList<ItemVenda> itens, params PagamentoNovo[] pagamentos)
        => new() { Chave = Guid.NewGuid(), CaixaId = caixa.Id, UsuarioId = Admin, Itens = itens, Pagamentos = pagamentos };

    internal static decimal Estoque(int produtoId) => new ProdutoServico().Obter(produtoId)!.EstoqueAtual;

    [Fact]
    public void Venda_em_dinheiro_e_cartao_baixa_o_estoque_e_aparece_no_resumo_do_caixa()
    {
        var caixa = AbrirCaixa(100);
        var a = Produto(10); var b = Produto(5.5m);
        // Subtotal is 2 × 10 + 3 × 5.5 = 36.5. The cash payment puts 20 toward the sale with 50
        // handed over, and the debit card pays the other 16.5.
        var r = Requisicao(caixa, [new ItemVenda(a.Id, 2), new ItemVenda(b.Id, 3)],
            new PagamentoNovo(FormaPagamento.Dinheiro, 20, 50), new PagamentoNovo(FormaPagamento.Debito, 16.5m, null, "Visa", "123"));
        var previa = new VendaServico().Previa(r);
        Assert.Equal(36.5m, previa.Subtotal);

        // Passing the preview's subtotal and price moment lets Finalizar check that prices have
        // not changed since the preview.
        var venda = new VendaServico().Finalizar(r with { TotalEsperado = previa.Subtotal, MomentoPreco = previa.MomentoUtc });
        Assert.Equal(36.5m, venda.Total);
        // Change is 50 − 20 = 30. Stock falls from 10 to 8 and from 10 to 7.
        Assert.Equal(30m, venda.Troco);
        Assert.Equal(8m, Estoque(a.Id));
        Assert.Equal(7m, Estoque(b.Id));

        var resumo = new CaixaServico().Resumo(caixa.Id);
        Assert.Equal(1, resumo.QuantidadeVendas);
        Assert.Contains(resumo.PorForma, f => f.Forma == FormaPagamento.Dinheiro && f.Total == 20);
        Assert.Contains(resumo.PorForma, f => f.Forma == FormaPagamento.Debito && f.Total == 16.5m);
        // Expected cash is the opening float of 100 plus the 20 in cash; the card amount is not
        // counted.
        Assert.Equal(120m, resumo.DinheiroEsperado);

        // Reenviar a mesma chave devolve a venda gravada, sem baixar de novo.
        Assert.Equal(venda.Id, new VendaServico().Finalizar(r).Id);
        // Still 8 after resending the same Chave shows the stored sale was returned without a
        // second deduction.
        Assert.Equal(8m, Estoque(a.Id));
    }

    [Fact]
    public void Venda_cancelada_devolve_o_estoque_e_sai_do_resumo_do_caixa()
    {
        var caixa = AbrirCaixa(0);
        var p = Produto(8);
        // 4 × 8 = 32 paid by Pix takes stock from 10 to 6.
        var venda = new VendaServico().Finalizar(Requisicao(caixa, [new ItemVenda(p.Id, 4)], new PagamentoNovo(FormaPagamento.Pix, 32)));
        Assert.Equal(6m, Estoque(p.Id));

        // A blank reason is refused.
        Assert.Throws<RegraNegocioException>(() => new VendaServico().Cancelar(venda.Id, " ", Admin));
        new VendaServico().Cancelar(venda.Id, "Cliente desistiu", Admin);
        Assert.Equal(10m, Estoque(p.Id));
        Assert.Equal(StatusVenda.Cancelada, new VendaServico().Obter(venda.Id)!.Status);
        var resumo = new CaixaServico().Resumo(caixa.Id);
        // A cancelled sale counts only as cancelled: no sales, a total of zero, and its Pix
        // payment leaves the per-method list.
        Assert.Equal((0, 1, 0m), (resumo.QuantidadeVendas, resumo.QuantidadeCanceladas, resumo.TotalVendas));
        Assert.DoesNotContain(resumo.PorForma, f => f.Forma == FormaPagamento.Pix);
        // A sale already cancelled cannot be cancelled again.
        Assert.Throws<RegraNegocioException>(() => new VendaServico().Cancelar(venda.Id, "De novo", Admin));
    }

    [Fact]
    public void Venda_sem_caixa_aberto_ou_com_pagamento_que_nao_fecha_e_recusada_sem_baixar_estoque()
    {
        var caixa = AbrirCaixa(0);
        var p = Produto(10);
        var vendas = new VendaServico();
        // Falta dinheiro, ou o troco sairia do cartão.
        Assert.Contains("Faltam", Assert.Throws<RegraNegocioException>(() =>
            vendas.Finalizar(Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Dinheiro, 9)))).Message);
        // Credit of 15 on a 10 sale would leave 5 in change to come out of a card, so it is
        // refused.
        Assert.Contains("troco", Assert.Throws<RegraNegocioException>(() =>
            vendas.Finalizar(Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Credito, 15)))).Message);
        // Mais do que o estoque tem.
        Assert.Contains("Estoque insuficiente", Assert.Throws<RegraNegocioException>(() =>
            vendas.Finalizar(Requisicao(caixa, [new ItemVenda(p.Id, 11)], new PagamentoNovo(FormaPagamento.Pix, 110)))).Message);

        new CaixaServico().Fechar(caixa.Id, 0, null, Admin);
        Assert.Equal("Este caixa já foi fechado.", Assert.Throws<RegraNegocioException>(() =>
            vendas.Finalizar(Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Pix, 10)))).Message);
        // Stock is still 10: none of the refused attempts deducted anything.
        Assert.Equal(10m, Estoque(p.Id));
    }

    [Fact]
    public void A_mesma_chave_com_outros_itens_e_recusada()
    {
        var caixa = AbrirCaixa(0);
        var p = Produto(3);
        var r = Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Pix, 3));
        new VendaServico().Finalizar(r);
        // The Chave already belongs to a sale with one unit, so sending it again with two units is
        // refused instead of returning the old sale.
        Assert.Contains("itens diferentes", Assert.Throws<RegraNegocioException>(() =>
            new VendaServico().Finalizar(r with { Itens = [new ItemVenda(p.Id, 2)], Pagamentos = [new PagamentoNovo(FormaPagamento.Pix, 6)] })).Message);
        // 10 − 1 = 9 shows only the first request deducted stock.
        Assert.Equal(9m, Estoque(p.Id));
    }

    [Fact]
    public void Venda_por_peso_etiqueta_de_balanca_e_item_avulso()
    {
        var caixa = AbrirCaixa(0);
        // Cheese at 40 per kg with 5 kg in stock; unit "KG" makes it a product sold by weight.
        var queijo = Produto(40, 5, "KG");
        var generico = Produto(0.01m);
        var config = new ConfiguracaoServico();
        // The loose-item product key is kept so the finally block can restore it.
        var antes = config.Obter(ItemAvulso.ChaveProduto);
        var vendas = new VendaServico();
        // Desligado, o avulso é recusado.
        Assert.Contains("desligado", Assert.Throws<RegraNegocioException>(() => vendas.Finalizar(Requisicao(caixa,
            [ItemAvulso.Linha(generico.Id, "Caneta", 12, 1)], new PagamentoNovo(FormaPagamento.Pix, 12)))).Message);
        // The loose-item feature is on once this key names a product code, here the generic
        // product.
        config.Salvar(new Dictionary<string, string?> { [ItemAvulso.ChaveProduto] = generico.Codigo }, Admin);
        try
        {
            // 0,350*código, a etiqueta da balança (0,5 kg por R$ 20,00) e o avulso digitado.
            var venda = vendas.Finalizar(Requisicao(caixa,
                [new ItemVenda(queijo.Id, 0.35m), new ItemVenda(queijo.Id, 0.5m) { TotalFixo = 20 }, ItemAvulso.Linha(generico.Id, "  caneta   azul ", 12, 1)],
                new PagamentoNovo(FormaPagamento.Dinheiro, 46)));
            // 0.35 × 40 = 14. The scale label fixes 20, which matches 0.5 × 40. The loose item is
            // 12, for 46 in all.
            Assert.Equal([14m, 20m, 12m], venda.Itens.OrderBy(i => i.Id).Select(i => i.Total));
            // The typed description is stored trimmed with inner spaces collapsed.
            Assert.Equal("caneta azul", venda.Itens.OrderBy(i => i.Id).Last().Descricao);
            // 5 − 0.35 − 0.5 = 4.15 kg; the loose line does not take cheese stock.
            Assert.Equal(4.15m, Estoque(queijo.Id));
            // Etiqueta cujo valor não confere com o peso e o preço.
            Assert.Contains("não confere", Assert.Throws<RegraNegocioException>(() => vendas.Finalizar(Requisicao(caixa,
                [new ItemVenda(queijo.Id, 0.5m) { TotalFixo = 25 }], new PagamentoNovo(FormaPagamento.Pix, 25)))).Message);
        }
        finally { config.Salvar(new Dictionary<string, string?> { [ItemAvulso.ChaveProduto] = antes }, Admin); }
    }

    [Fact]
    public void Preco_que_muda_depois_da_previa_volta_com_o_total_novo_ou_cobra_o_mostrado_se_aceito()
    {
        var caixa = AbrirCaixa(0);
        var p = Produto(10);
        var r = Requisicao(caixa, [new ItemVenda(p.Id, 2)], new PagamentoNovo(FormaPagamento.Pix, 20));
        // The preview prices 2 × 10 = 20 before the price goes up to 12.
        var previa = new VendaServico().Previa(r);
        p.PrecoVenda = 12;
        new ProdutoServico().Salvar(p, new HashSet<string> { "PrecoVenda" }, 0, Admin);

        r = r with { TotalEsperado = previa.Subtotal, MomentoPreco = previa.MomentoUtc };
        // With the preview's moment and total, the new price gives 2 × 12 = 24, so Finalizar
        // throws and reports the new total.
        var mudou = Assert.Throws<PrecoMudouException>(() => new VendaServico().Finalizar(r));
        Assert.Equal(24m, mudou.TotalNovo);
        var venda = new VendaServico().Finalizar(r with { AceitarTotalMostrado = true });
        // Accepting the total shown charges the 20 from the preview, not 24.
        Assert.Equal(20m, venda.Total);
        // Sem o momento da tela não há total mostrado a manter.
        Assert.Throws<PrecoMudouException>(() => new VendaServico().Finalizar(r with { Chave = Guid.NewGuid(), MomentoPreco = null, AceitarTotalMostrado = true }));
    }

    [Fact]
    public void Venda_pelo_celular_no_cartao_com_desconto_grava_no_caixa_do_computador()
    {
        // A requisição como RotasVendaCelular monta: prévia só com os itens, depois o total já com desconto.
        var caixa = AbrirCaixa(0);
        var p = Produto(25);
        var itens = new List<ItemVenda> { new(p.Id, 2) };
        // The preview uses CaixaId 0 and no payments, only to price the items.
        var previa = new VendaServico().Previa(new VendaRequisicao { Chave = Guid.NewGuid(), CaixaId = 0, UsuarioId = Admin, Itens = itens });
        var r = new VendaRequisicao
        {
            Chave = Guid.NewGuid(), CaixaId = caixa.Id, UsuarioId = Admin, Itens = itens, Desconto = 5,
            Pagamentos = [new PagamentoNovo(FormaPagamento.Cartao, 45, null, null, null, 3)], TotalEsperado = previa.Subtotal - 5,
            MomentoPreco = previa.MomentoUtc, Observacao = "Venda pelo celular",
        };
        var venda = new VendaServico().Finalizar(r);
        Assert.Equal((50m, 5m, 45m, FormaPagamento.Cartao), (venda.Subtotal, venda.Desconto, venda.Total, venda.FormaPagamento));
        // ObterPorChave finds the saved sale by the request's Chave.
        Assert.Equal(venda.Id, new VendaServico().ObterPorChave(r.Chave)!.Id);
        Assert.Contains(new CaixaServico().Resumo(caixa.Id).PorForma, f => f.Forma == FormaPagamento.Cartao && f.Total == 45);
    }

    [Fact]
    public void Comanda_buscada_no_pdv_e_cobrada_fecha_e_o_cancelamento_reabre()
    {
        var caixa = AbrirCaixa(0);
        var p = Produto(7);
        var pedidos = new PedidoServico();
        // A random comanda number with the "T3" prefix keeps tests from finding each other's
        // comandas.
        var numero = "T3" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var comanda = pedidos.AbrirOuContinuar(TipoPedido.Comanda, numero, Admin);
        pedidos.AdicionarItens(comanda.Id, [new ItemPedidoNovo(p.Id, 2)], Admin);

        // F3 no PDV: acha pelo número digitado de qualquer jeito e traz os itens.
        var consulta = new PdvConsultaServico();
        // The search is given the number in lower case and must still find the single comanda; its
        // two items at 7 make 14.
        var pedido = consulta.ObterPedido(Assert.Single(consulta.BuscarPedidos(numero.ToLowerInvariant())).Id)!;
        Assert.Equal(14m, pedido.Total);
        // The sale has no items of its own; it charges the comanda, whose total is the expected
        // one.
        var venda = new VendaServico().Finalizar(Requisicao(caixa, [], new PagamentoNovo(FormaPagamento.Dinheiro, 20, 20))
            with { Pedidos = [new CobrancaPedido(pedido.Id)], TotalEsperado = pedido.Total });
        // 20 in cash on 14 gives 6 in change, and the sale points back to the comanda.
        Assert.Equal((14m, 6m, pedido.Id), (venda.Total, venda.Troco, venda.PedidoId));
        Assert.Equal(8m, Estoque(p.Id));
        // A paid comanda no longer shows in the PDV search.
        Assert.Empty(consulta.BuscarPedidos(numero));
        Assert.Contains("Comanda " + numero, new VendaServico().ObterParaCupom(venda.Id)!.Origem);

        new VendaServico().Cancelar(venda.Id, "Cobrou a comanda errada", Admin);
        // Cancelling the sale reopens the comanda and returns its stock, from 8 back to 10.
        Assert.Equal(StatusPedido.Aberto, Assert.Single(consulta.BuscarPedidos(numero)).Status);
        Assert.Equal(10m, Estoque(p.Id));
    }
}
