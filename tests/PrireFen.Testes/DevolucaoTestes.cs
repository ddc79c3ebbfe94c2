/*
 * Tests how sales are returned and exchanged. Each test makes a real sale through
 * VendaServico.Finalizar with the VendasTestes helpers, reads it back with
 * DevolucaoServico.ObterVenda to see what can still be returned and refunded, then registers
 * returns with Registrar. The refund can be an exchange voucher, cash from the register, a card
 * reversal, or an abatement of the customer's open debt. The checks cover stock coming back, the
 * register's expected cash, the voucher balance, and the limits on each refund route.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Devolução e troca como a janela de devolução do PDV e do caixa registram (J15, J16).</summary>
public class DevolucaoTestes
{
    /// <summary>
    /// The administrator serves as both operator and authorizer in these requests.
    /// </summary>
    private static int Admin => BancoDeTeste.Admin.Id;

    /// <summary>
    /// Sells one product in the given quantity through the full sale path, with the given payments.
    /// </summary>
    private static Venda Vender(Caixa caixa, Produto p, decimal qtd, params PagamentoNovo[] pagamentos)
        => new VendaServico().Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, qtd)], pagamentos));

    [Fact]
    public void Devolucao_em_vale_troca_volta_o_estoque_e_o_vale_paga_uma_venda_seguinte()
    {
        var caixa = VendasTestes.AbrirCaixa(0);
        var p = VendasTestes.Produto(20);
        var venda = Vender(caixa, p, 3, new PagamentoNovo(FormaPagamento.Credito, 60));
        var servico = new DevolucaoServico();
        var tela = servico.ObterVenda(venda.Id);
        var item = Assert.Single(tela.Itens);
        // Two of the three units sold at 20 come to 40, calculated with the factor the screen
        // reports for the sale.
        Assert.Equal(40m, DevolucaoServico.CalcularValor(item, 2, tela.Fator));

        // The true flag on the item puts the returned units back into stock.
        var r = servico.Registrar(new DevolucaoNova(venda.Id, [new ItemDevolucaoNovo(item.VendaItemId, 2, true)], "Tamanho errado",
            ReembolsoDevolucao.ValeTroca, Admin, Admin, caixa.Id));
        Assert.Equal(40m, r.Devolucao.Valor);
        Assert.NotNull(r.Vale);
        // The stock is the initial amount, less 3 sold, plus the 2 returned.
        Assert.Equal(9m, VendasTestes.Estoque(p.Id));
        // Only 3 - 2 = 1 unit of the item can still be returned.
        Assert.Equal(1m, servico.ObterVenda(venda.Id).Itens[0].Disponivel);
        var comprovante = servico.ObterComprovante(r.Devolucao.Id)!;
        Assert.Equal(r.Vale.Codigo, comprovante.Vale!.Codigo);

        // O vale, lido como o cliente dita, paga parte da venda seguinte e fica com o resto.
        var vale = new ValeTrocaServico().ConsultarParaUso(" " + r.Vale.Codigo.ToLowerInvariant());
        // Paying 20 of the voucher's 40 leaves 20 on it.
        var outra = Vender(caixa, p, 1, new PagamentoNovo(FormaPagamento.ValeTroca, 20, CodigoVale: vale.Codigo));
        Assert.Equal(20m, new ValeTrocaServico().Consultar(vale.Codigo)!.Saldo);
        Assert.Equal(vale.Codigo, new VendaServico().ObterParaCupom(outra.Id)!.CodigosVale.Values.Single());
        // 40 is asked for against a remaining 20, so the payment is refused and the sale is not
        // made.
        Assert.Contains("Saldo insuficiente", Assert.Throws<RegraNegocioException>(() =>
            Vender(caixa, p, 2, new PagamentoNovo(FormaPagamento.ValeTroca, 40, CodigoVale: vale.Codigo))).Message);
        // A venda com devolução não se cancela; a venda paga com vale, cancelada, devolve o saldo dele.
        Assert.Throws<RegraNegocioException>(() => new VendaServico().Cancelar(venda.Id, "Erro", Admin));
        new VendaServico().Cancelar(outra.Id, "Erro", Admin);
        // Cancelling the sale paid with the voucher restores the 20 used, back to 40.
        Assert.Equal(40m, new ValeTrocaServico().Consultar(vale.Codigo)!.Saldo);
    }

    [Fact]
    public void Devolucao_em_dinheiro_sai_do_esperado_e_nao_passa_do_vendido_nem_do_que_ha_na_gaveta()
    {
        // The register opens with 10 in cash, less than the 25 a one-unit refund needs.
        var caixa = VendasTestes.AbrirCaixa(10);
        var p = VendasTestes.Produto(25);
        var venda = Vender(caixa, p, 2, new PagamentoNovo(FormaPagamento.Pix, 50));
        var item = venda.Itens[0].Id;
        var servico = new DevolucaoServico();
        // Builds a return request for q units, with the given refund route and authorizer, from
        // the same sale and register.
        DevolucaoNova Pedido(decimal q, ReembolsoDevolucao r, int? autorizou = null) =>
            new(venda.Id, [new ItemDevolucaoNovo(item, q, true)], "Defeito", r, Admin, autorizou ?? Admin, caixa.Id);

        // A cash refund requires an authorizer.
        Assert.Contains("supervisor", Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(1, ReembolsoDevolucao.Dinheiro) with { AutorizadoPorId = null })).Message);
        // The drawer holds 10, which cannot cover 25.
        Assert.Contains("dinheiro suficiente", Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(1, ReembolsoDevolucao.Dinheiro))).Message);
        // The sale was paid by Pix, so neither a card reversal nor a debt abatement applies.
        Assert.Contains("não foi paga com cartão", Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(1, ReembolsoDevolucao.Cartao))).Message);
        Assert.Contains("fiado", Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(1, ReembolsoDevolucao.AbatimentoFiado))).Message);
        // 3 units exceed the 2 sold.
        Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(3, ReembolsoDevolucao.ValeTroca)));

        new CaixaServico().Lancar(caixa.Id, TipoLancamentoCaixa.Suprimento, 20, null, Admin);
        // After a top-up of 20 the drawer holds 30, so the 25 refund fits and expected cash falls
        // to 5.
        servico.Registrar(Pedido(1, ReembolsoDevolucao.Dinheiro));
        var resumo = new CaixaServico().Resumo(caixa.Id);
        Assert.Equal((5m, 25m, 1), (resumo.DinheiroEsperado, resumo.DevolucoesDinheiro, resumo.QuantidadeDevolucoes));
        Assert.Equal(9m, VendasTestes.Estoque(p.Id));
        // The first call returns the last unit, and the second finds nothing left to return.
        Assert.Contains("já foi totalmente devolvido", Assert.Throws<RegraNegocioException>(() =>
        {
            servico.Registrar(Pedido(1, ReembolsoDevolucao.ValeTroca));
            servico.Registrar(Pedido(1, ReembolsoDevolucao.ValeTroca));
        }).Message);
    }

    [Fact]
    public void Devolucao_de_venda_fiado_abate_a_divida_e_o_excedente_sai_pela_forma_escolhida()
    {
        var caixa = VendasTestes.AbrirCaixa(0);
        var cliente = ClientesTestes.Cliente(0);
        var p = VendasTestes.Produto(10);
        var venda = new VendaServico().Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 3)],
            new PagamentoNovo(FormaPagamento.Fiado, 30)) with { ClienteId = cliente.Id });
        // Receiving 15 leaves a debt of 15.
        new ClienteServico().Receber(cliente.Id, 15, FormaPagamento.Pix, caixa.Id, Admin, null);
        var servico = new DevolucaoServico();
        Assert.Equal(15m, servico.ObterVenda(venda.Id).DividaCliente);

        // Devolve 2 (20): 15 abatem a dívida e 5 viram vale; o item avariado não volta ao estoque.
        var r = servico.Registrar(new DevolucaoNova(venda.Id, [new ItemDevolucaoNovo(venda.Itens[0].Id, 2, false)], "Avariado",
            ReembolsoDevolucao.ValeTroca, Admin, Admin, caixa.Id));
        // Devolucao.Valor holds only the part refunded by the chosen route, while ValorTotal holds
        // the full 20.
        Assert.Equal((5m, 15m, 20m), (r.Devolucao.Valor, r.Abatimento!.Valor, r.ValorTotal));
        Assert.Equal(5m, r.Vale!.Valor);
        Assert.Equal(0m, new ClienteServico().Saldo(cliente.Id));
        Assert.Contains(new ClienteServico().Extrato(cliente.Id), l => l.Descricao == "Devolução" && l.Credito == 15);
        // Stock only reflects the 3 units sold, because the returned units did not come back.
        Assert.Equal(7m, VendasTestes.Estoque(p.Id));
        Assert.Equal(20m, servico.ObterComprovante(r.Devolucao.Id)!.ValorTotal);
    }

    [Fact]
    public void Estorno_no_cartao_vai_so_ate_o_que_foi_pago_no_cartao()
    {
        var caixa = VendasTestes.AbrirCaixa(0);
        var p = VendasTestes.Produto(10);
        // Of the 50, only the 20 paid by debit can go back to a card.
        var venda = Vender(caixa, p, 5, new PagamentoNovo(FormaPagamento.Dinheiro, 30), new PagamentoNovo(FormaPagamento.Debito, 20));
        var servico = new DevolucaoServico();
        Assert.Equal(20m, servico.ObterVenda(venda.Id).CartaoDisponivel);
        DevolucaoNova Pedido(decimal q) => new(venda.Id, [new ItemDevolucaoNovo(venda.Itens[0].Id, q, true)], "Troca", ReembolsoDevolucao.Cartao, Admin, Admin, caixa.Id);
        // 3 units come to 30, which exceeds the 20 available on the card.
        Assert.Contains("pode voltar para o cartão", Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(3))).Message);
        // 2 units come to exactly 20 and use up the whole card amount.
        servico.Registrar(Pedido(2));
        // No card amount is left, so even 1 more unit is refused.
        Assert.Contains("já foi todo estornado", Assert.Throws<RegraNegocioException>(() => servico.Registrar(Pedido(1))).Message);
        Assert.Equal(0m, servico.ObterVenda(venda.Id).CartaoDisponivel);
    }
}
