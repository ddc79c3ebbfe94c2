/*
 * Exercises the cash-register service against the test database: open a register, record cash
 * sales, supplies and withdrawals, then close it. Each test opens its own register through the
 * VendasTestes helpers. Refused operations are checked through the RegraNegocioException they
 * throw, sometimes by the message text as well.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>O caixa como a página Caixa o usa: abrir, colocar e retirar dinheiro, fechar (J13).</summary>
public class CaixaTestes
{
    /// <summary>
    /// Id of the test database's administrator, used as the acting user and as the authorising
    /// supervisor.
    /// </summary>
    private static int Admin => BancoDeTeste.Admin.Id;

    [Fact]
    public void Fechamento_grava_o_contado_contra_o_esperado_com_vendas_suprimento_e_sangria()
    {
        var caixa = VendasTestes.AbrirCaixa(100);
        var servico = new CaixaServico();
        Assert.Equal(caixa.Id, servico.ObterAberto(caixa.Terminal)!.Id);
        var p = VendasTestes.Produto(12);
        new VendaServico().Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 2)], new PagamentoNovo(FormaPagamento.Dinheiro, 24)));
        servico.Lancar(caixa.Id, TipoLancamentoCaixa.Suprimento, 50, "Troco do banco", Admin);
        servico.Lancar(caixa.Id, TipoLancamentoCaixa.Sangria, 30, null, Admin);

        var resumo = servico.Resumo(caixa.Id);
        // Expected cash is the opening 100 plus the 24 cash sale plus the 50 supply minus the 30
        // withdrawal: 100 + 24 + 50 − 30 = 144.
        Assert.Equal((50m, 30m, 144m), (resumo.Suprimentos, resumo.Sangrias, resumo.DinheiroEsperado));
        // Only the supply and the withdrawal are listed as entries; the sale is not among them.
        Assert.Equal(2, resumo.Lancamentos.Count);

        // Counting 140 against an expected 144 still closes the register, keeping both values
        // rather than refusing the shortfall.
        var fechado = servico.Fechar(caixa.Id, 140, "Faltou troco", Admin);
        Assert.Equal((144m, 140m), (fechado.ValorEsperado, fechado.ValorContado));
        Assert.NotNull(fechado.FechadoEm);
        // Once closed, the terminal has no open register, and the closed one still appears in
        // today's history with its counted amount.
        Assert.Null(servico.ObterAberto(caixa.Terminal));
        Assert.Contains(servico.Historico(DateTime.Today, DateTime.Today), c => c.Id == caixa.Id && c.ValorContado == 140);
    }

    [Fact]
    public void Caixa_recusa_segundo_aberto_retirada_acima_do_dinheiro_e_lancamento_depois_de_fechado()
    {
        var caixa = VendasTestes.AbrirCaixa(20);
        var servico = new CaixaServico();
        // A second open on the same terminal fails with the service's fixed message, and a
        // negative opening amount fails even on a new terminal name.
        Assert.Equal(CaixaServico.MensagemJaAberto, Assert.Throws<RegraNegocioException>(() => servico.Abrir(caixa.Terminal, 0, Admin)).Message);
        Assert.Throws<RegraNegocioException>(() => servico.Abrir("T3-neg", -1, Admin));
        // With 20 in the drawer, a withdrawal of 20.01 is one cent over the cash and is refused; a
        // zero supply is refused too.
        Assert.Contains("maior que o dinheiro", Assert.Throws<RegraNegocioException>(() =>
            servico.Lancar(caixa.Id, TipoLancamentoCaixa.Sangria, 20.01m, null, Admin)).Message);
        Assert.Throws<RegraNegocioException>(() => servico.Lancar(caixa.Id, TipoLancamentoCaixa.Suprimento, 0, null, Admin));

        servico.Fechar(caixa.Id, 20, null, Admin);
        // After closing, both new entries and a second close are refused.
        Assert.Throws<RegraNegocioException>(() => servico.Lancar(caixa.Id, TipoLancamentoCaixa.Suprimento, 5, null, Admin));
        Assert.Throws<RegraNegocioException>(() => servico.Fechar(caixa.Id, 20, null, Admin));
        // Fechado, o computador abre outro caixa.
        Assert.NotEqual(caixa.Id, servico.Abrir(caixa.Terminal, 0, Admin).Id);
    }

    [Fact]
    public void Operador_de_caixa_precisa_do_supervisor_para_retirada_acima_do_limite_e_cancelamento()
    {
        var caixa = VendasTestes.AbrirCaixa(1000);
        var op = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        var servico = new CaixaServico();
        // A withdrawal of 100 by a cashier-profile user passes without a supervisor, while one
        // cent over SangriaMaxPadrao asks for one.
        servico.Lancar(caixa.Id, TipoLancamentoCaixa.Sangria, 100, null, op.Id);
        Assert.Contains("supervisor", Assert.Throws<RegraNegocioException>(() =>
            servico.Lancar(caixa.Id, TipoLancamentoCaixa.Sangria, PdvRegras.SangriaMaxPadrao + 0.01m, null, op.Id)).Message);
        var p = VendasTestes.Produto(5);
        // The sale is recorded under the cashier user, and cancelling it without a supervisor id
        // is refused.
        var venda = new VendaServico().Finalizar(VendasTestes.Requisicao(caixa, [new ItemVenda(p.Id, 1)], new PagamentoNovo(FormaPagamento.Pix, 5)) with { UsuarioId = op.Id });
        Assert.Contains("supervisor", Assert.Throws<RegraNegocioException>(() => new VendaServico().Cancelar(venda.Id, "Erro", op.Id)).Message);

        // Com o supervisor que a janela de autorização devolve, as duas passam.
        new VendaServico().Cancelar(venda.Id, "Erro", op.Id, Admin);
        // The last argument is the supervisor who authorises the withdrawal above the limit.
        servico.Lancar(caixa.Id, TipoLancamentoCaixa.Sangria, PdvRegras.SangriaMaxPadrao + 0.01m, null, op.Id, Admin);
        // Stock is expected back at 10 once the sale is cancelled.
        Assert.Equal(10m, VendasTestes.Estoque(p.Id));
        // The Pix sale adds no cash, so expected cash is 1000 − 100 − (SangriaMaxPadrao + 0.01).
        Assert.Equal(1000m - 100 - PdvRegras.SangriaMaxPadrao - 0.01m, servico.Resumo(caixa.Id).DinheiroEsperado);
    }
}
