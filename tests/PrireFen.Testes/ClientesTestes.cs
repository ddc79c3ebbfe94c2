/*
 * Tests customers and store credit (fiado) through ClienteServico and VendaServico. Credit sales
 * raise a customer's balance, and payments lower it; a cash payment also feeds the register.
 * Further tests cover credit limits, the allowed payment forms and customer search. Each test
 * builds its own register, product and uniquely named customer with the shared helpers.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Clientes, fiado e recebimento como a página Clientes e o F9 do PDV usam (J18, J19).</summary>
public class ClientesTestes
{
    /// <summary>
    /// Administrator id used as the acting user for saves and payments.
    /// </summary>
    private static int Admin => BancoDeTeste.Admin.Id;

    /// <summary>Cliente gravado como a página Clientes grava.</summary>
    internal static Cliente Cliente(decimal limite)
    {
        BancoDeTeste.Garantir();
        // The eight-character GUID suffix makes each name unique, so a name search expecting a
        // single match finds only this customer. The empty phone comes back as null, as the search
        // test asserts.
        return new ClienteServico().Salvar(new Cliente
        {
            Nome = "Cliente T3 " + Guid.NewGuid().ToString("N")[..8], Telefone = "", Documento = "", LimiteFiado = limite, Ativo = true,
        }, Admin);
    }

    [Fact]
    public void Venda_fiado_sobe_o_saldo_e_o_recebimento_baixa_e_entra_no_caixa()
    {
        var caixa = VendasTestes.AbrirCaixa(0);
        var cliente = Cliente(100);
        var p = VendasTestes.Produto(15);
        // Four units paid entirely as fiado, 60 in all, linked to the customer through ClienteId.
        var venda = new VendaServico().Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 4)],
            new PagamentoNovo(FormaPagamento.Fiado, 60)) with { ClienteId = cliente.Id });
        Assert.Equal(cliente.Nome, venda.Cliente);
        var servico = new ClienteServico();
        Assert.Equal(60m, servico.Saldo(cliente.Id));
        // somenteDevedores limits the list to customers who owe, and this one now owes 60.
        Assert.Contains(servico.Listar(cliente.Nome, somenteDevedores: true), c => c.Cliente.Id == cliente.Id && c.Saldo == 60);

        // Receiving 25 in cash into the register leaves 60 − 25 = 35 owed, and because the
        // register opened at 0 it expects 25 in cash.
        servico.Receber(cliente.Id, 25, FormaPagamento.Dinheiro, caixa.Id, Admin, null);
        Assert.Equal(35m, servico.Saldo(cliente.Id));
        Assert.Equal(25m, new CaixaServico().Resumo(caixa.Id).DinheiroEsperado);
        var extrato = servico.Extrato(cliente.Id);
        // The statement shows the sale as a debit named after the sale id and the payment as a
        // credit.
        Assert.Contains(extrato, l => l.Descricao == $"Compra nº {venda.Id}" && l.Debito == 60);
        Assert.Contains(extrato, l => l.Descricao == "Pagamento" && l.Credito == 25);
    }

    [Fact]
    public void Fiado_sem_cliente_ou_acima_do_limite_e_recusado()
    {
        var caixa = VendasTestes.AbrirCaixa(0);
        var cliente = Cliente(50);
        var p = VendasTestes.Produto(30);
        var vendas = new VendaServico();
        // A fiado payment with no ClienteId is refused with this exact message.
        Assert.Equal("Na venda fiado, escolha o cliente.", Assert.Throws<RegraNegocioException>(() =>
            vendas.Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Fiado, 30)))).Message);
        // First fiado sale of 30 against a limit of 50.
        vendas.Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Fiado, 30)) with { ClienteId = cliente.Id });
        // Deve 30 de 50: mais 30 passa do limite; a parte em dinheiro não conta.
        Assert.Contains("Limite de fiado", Assert.Throws<RegraNegocioException>(() =>
            vendas.Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Fiado, 30)) with { ClienteId = cliente.Id })).Message);
        // 20 on fiado plus 10 in cash brings the debt to exactly 50, which the limit still allows.
        vendas.Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 1)],
            new PagamentoNovo(FormaPagamento.Fiado, 20), new PagamentoNovo(FormaPagamento.Dinheiro, 10)) with { ClienteId = cliente.Id });
        Assert.Equal(50m, new ClienteServico().Saldo(cliente.Id));
        // Only the two accepted sales took a unit each, leaving 8 in stock.
        Assert.Equal(8m, VendasTestes.Estoque(p.Id));
    }

    [Fact]
    public void Recebimento_acima_da_divida_em_dinheiro_sem_caixa_ou_no_fiado_e_recusado()
    {
        var cliente = Cliente(0);
        var caixa = VendasTestes.AbrirCaixa(0);
        var p = VendasTestes.Produto(10);
        // The customer's limit is 0, yet this fiado sale of 10 goes through.
        new VendaServico().Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Fiado, 10)) with { ClienteId = cliente.Id });
        var servico = new ClienteServico();
        // 10.01 is one cent more than the 10 owed.
        Assert.Contains("maior que a dívida", Assert.Throws<RegraNegocioException>(() =>
            servico.Receber(cliente.Id, 10.01m, FormaPagamento.Pix, caixa.Id, Admin, null)).Message);
        // A cash payment needs an open register, and a fiado debt cannot be paid with fiado.
        Assert.Throws<RegraNegocioException>(() => servico.Receber(cliente.Id, 5, FormaPagamento.Dinheiro, null, Admin, null));
        Assert.Throws<RegraNegocioException>(() => servico.Receber(cliente.Id, 5, FormaPagamento.Fiado, caixa.Id, Admin, null));
        // Pix sem caixa aberto fica registrado sem caixa.
        servico.Receber(cliente.Id, 10, FormaPagamento.Pix, null, Admin, "pago no app");
        Assert.Equal(0m, servico.Saldo(cliente.Id));
        // A name made only of spaces is refused.
        Assert.Throws<RegraNegocioException>(() => servico.Salvar(new Cliente { Nome = " ", Telefone = "" }, Admin));
    }

    [Fact]
    public void Cliente_sem_telefone_grava_e_a_busca_do_pdv_acha_pelo_nome_ou_pelo_telefone()
    {
        var sem = Cliente(0);
        // The empty phone from the helper comes back as null.
        Assert.Null(sem.Telefone);
        var nome = "Maria T3 " + Guid.NewGuid().ToString("N")[..8];
        var com = new ClienteServico().Salvar(new Cliente { Nome = nome, Telefone = "(11) 98765-4321", Documento = "", LimiteFiado = 0, Ativo = true }, Admin);
        var servico = new ClienteServico();
        // Searching with the suffix followed by the first name in lower case still finds the
        // customer, so word order and letter case do not block the match.
        Assert.Contains(servico.Buscar(nome.Split(' ')[2] + " maria"), c => c.Cliente.Id == com.Id);
        // A fragment of the formatted phone number finds the customer too.
        Assert.Contains(servico.Buscar("98765-4321", limite: 1000), c => c.Cliente.Id == com.Id);
        Assert.Equal(sem.Id, Assert.Single(servico.Listar(sem.Nome)).Cliente.Id);

        com.Ativo = false;
        servico.Salvar(com, Admin);
        // Once saved as inactive, the customer no longer appears in the search.
        Assert.DoesNotContain(servico.Buscar(nome), c => c.Cliente.Id == com.Id);
    }
}
