/*
 * Checks that the dashboard summaries move by exactly the amounts of new sales, bills and orders.
 * Each test reads the summaries, does the work through the services, reads them again and compares
 * only the differences, so rows left in the shared database by other tests do not change the
 * result.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class PainelTestes
{
    [Fact]
    public void Painel_e_painel_da_loja_somam_as_vendas_feitas()
    {
        BancoDeTeste.Garantir();
        // Baseline snapshot; every assertion below subtracts these values.
        var (r0, g0, l0) = (new PainelServico().Resumo(), new GraficoServico().Resumo(), PainelLoja.Ler(JanelaLoja.Hoje, LojaDeTeste.Admin));
        // A minimum of 100 against 50 in stock puts the product below its minimum, which the
        // summaries count once as low stock.
        var p = LojaDeTeste.Produto("Sabão", 10m, 4m, 50, minimo: 100);
        var caixa = LojaDeTeste.AbrirCaixa();
        // The two-unit sale is later counted as cash (20), the one-unit Pix sale as 10.
        LojaDeTeste.Vender(caixa, p, 2);
        LojaDeTeste.Vender(caixa, p, 1, FormaPagamento.Pix);
        LojaDeTeste.FecharCaixa(caixa);
        var (r1, g1, l1) = (new PainelServico().Resumo(), new GraficoServico().Resumo(), PainelLoja.Ler(JanelaLoja.Hoje, LojaDeTeste.Admin));

        // Two sales totalling 30 (3 units at 10) and one more low-stock item.
        Assert.Equal((2, 30m, 1), (r1.VendasHoje - r0.VendasHoje, r1.FaturamentoHoje - r0.FaturamentoHoje, r1.ItensEstoqueBaixo - r0.ItensEstoqueBaixo));
        Assert.Contains(r1.EstoqueBaixo, x => x.Id == p.Id);
        // The last point of the daily series is taken as today.
        Assert.Equal(30m, g1.VendasPorDia[^1].Valor - g0.VendasPorDia[^1].Valor);
        Assert.Equal(30m, g1.FaturamentoMes - g0.FaturamentoMes);

        Assert.Equal((30m, 2), (l1.Hoje.Vendido - l0.Hoje.Vendido, l1.Hoje.Vendas - l0.Hoje.Vendas));
        decimal Forma(ResumoLoja l, FormaPagamento f) => l.Formas.Where(x => x.Forma == f).Sum(x => x.Total);
        Assert.Equal((20m, 10m), (Forma(l1, FormaPagamento.Dinheiro) - Forma(l0, FormaPagamento.Dinheiro), Forma(l1, FormaPagamento.Pix) - Forma(l0, FormaPagamento.Pix)));
        // 30 sold minus 3 units at a cost of 4 each gives 18.
        Assert.Equal(18m, l1.Lucro!.Lucro - l0.Lucro!.Lucro);
        Assert.Equal(1, l1.AcabandoTotal - l0.AcabandoTotal);
    }

    [Fact]
    public void Cartoes_do_erp_separam_contas_a_pagar_e_a_receber_e_pedidos_por_tipo()
    {
        BancoDeTeste.Garantir();
        var hoje = DateOnly.FromDateTime(DateTime.Today);
        var erp = new PainelErpServico();
        // Only "financeiro" is requested, so the summary afterwards carries no order data.
        var (antes, pedidosAntes) = (erp.Resumo(new HashSet<string> { "financeiro" }), erp.Pedidos());
        var fin = new FinanceiroServico();
        // A payable due today counts in today's figures, not in the overdue ones.
        fin.Criar(new NovoTituloDados { Tipo = TipoTitulo.Pagar, Descricao = "Aluguel teste", PessoaNome = "Imobiliária", ValorTotal = 111.11m, PrimeiroVencimento = hoje }, LojaDeTeste.Admin);
        // A receivable due yesterday counts as overdue, not as due today.
        fin.Criar(new NovoTituloDados { Tipo = TipoTitulo.Receber, Descricao = "Venda a prazo teste", PessoaNome = "Freguês", ValorTotal = 222.22m, Emissao = hoje.AddDays(-3), PrimeiroVencimento = hoje.AddDays(-1) }, LojaDeTeste.Admin);
        var pedidos = new PedidoServico();
        pedidos.AbrirOuContinuar(TipoPedido.Comanda, PedidosTestes.Numero(), LojaDeTeste.Admin);
        pedidos.AbrirOuContinuar(TipoPedido.Mesa, PedidosTestes.Numero(), LojaDeTeste.Admin);
        pedidos.Abrir(TipoPedido.Balcao, null, LojaDeTeste.Admin, dados: new DadosPedido());
        var (depois, pedidosDepois) = (erp.Resumo(new HashSet<string> { "financeiro" }), erp.Pedidos());

        Assert.Null(depois.Pedidos);
        Assert.Empty(depois.Falhas);
        Assert.Equal((1, 111.11m, 0), (depois.Financeiro.Pagar.HojeQtd - antes.Financeiro.Pagar.HojeQtd,
            depois.Financeiro.Pagar.HojeValor - antes.Financeiro.Pagar.HojeValor, depois.Financeiro.Pagar.VencidasQtd - antes.Financeiro.Pagar.VencidasQtd));
        Assert.Equal((1, 222.22m, 0), (depois.Financeiro.Receber.VencidasQtd - antes.Financeiro.Receber.VencidasQtd,
            depois.Financeiro.Receber.VencidasValor - antes.Financeiro.Receber.VencidasValor, depois.Financeiro.Receber.HojeQtd - antes.Financeiro.Receber.HojeQtd));
        Assert.Contains(depois.Financeiro.Titulos, t => t.Tipo == TipoTitulo.Receber && t.Saldo == 222.22m && t.Vencido(hoje));
        // Three new open orders: comanda and mesa fall under ComandasMesas, balcão under
        // BalcaoTotem, none under delivery.
        Assert.Equal((3, 2, 0, 1), (pedidosDepois.Abertos - pedidosAntes.Abertos, pedidosDepois.ComandasMesas - pedidosAntes.ComandasMesas,
            pedidosDepois.Delivery - pedidosAntes.Delivery, pedidosDepois.BalcaoTotem - pedidosAntes.BalcaoTotem));
    }
}
