/*
 * Exercises advanced stock control on the shared test database: lots with expiry dates that are
 * used up earliest-expiry first, write-off of expired lots, lot adjustments, losses by reason,
 * inventory counts, and transfers between warehouses. Each test creates fresh products through
 * ProdutosTestes.Novo, so balances start from known values. Product totals are read back through
 * ProdutoServico, and lot quantities through ControleEstoqueServico. Reports are written to
 * temporary files and deleted afterwards. Most tests get their service from Servico(), which
 * prepares the database first; the two transfer tests call BancoDeTeste.Garantir themselves.
 */
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class ControleEstoqueTestes
{
    /// <summary>
    /// Every operation is attributed to the shared test administrator, read again from BancoDeTeste
    /// on each access.
    /// </summary>
    private static int Admin => BancoDeTeste.Admin.Id;
    /// <summary>
    /// Computed once when the class is first used, so every test in a run works from the same day
    /// even if the run crosses midnight.
    /// </summary>
    private static readonly DateOnly Hoje = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Reads the product's current total stock through a new ProdutoServico; the null-forgiving
    /// operator assumes the product exists, so a missing id fails with a null reference rather than
    /// an assertion.
    /// </summary>
    private static decimal Saldo(int produtoId) => new ProdutoServico().Obter(produtoId)!.EstoqueAtual;

    private static ControleEstoqueServico Servico()
    {
        // The database must be prepared before the module check, or the check would read an
        // uninitialized store.
        BancoDeTeste.Garantir();
        // A página e as rotas do celular só abrem com o módulo; o banco novo está na avaliação.
        Assert.True(Modulos.Ativo("estoque_avancado"));
        return new ControleEstoqueServico();
    }

    [Fact]
    public void Lote_entrado_soma_estoque_e_o_que_vence_antes_sai_primeiro()
    {
        var s = Servico();
        var p = ProdutosTestes.Novo(lote: true);
        // The date in the fourth position orders the exits: "tarde" expires in 60 days and "cedo"
        // in 10. The assertion below shows lot numbers are stored in upper case.
        var tarde = s.EntradaLote(p.Id, "tarde", null, Hoje.AddDays(60), 5, 4m, "NF 9", null, Admin);
        var cedo = s.EntradaLote(p.Id, "cedo", Hoje.AddDays(-5), Hoje.AddDays(10), 5, null, null, null, Admin);
        Assert.Equal("TARDE", tarde.Numero);
        // A entrada de mercadoria da tela de movimento também leva lote.
        var estoque = new EstoqueServico();
        // An ordinary stock entry can also create a lot, here "meio" expiring in 20 days, and the
        // returned movement carries its LoteId. Running total: 5 + 5 + 2 = 12.
        var m = estoque.Movimentar(p.Id, TipoMovimento.Entrada, 2, null, null, null, Admin, "Desktop", "meio", Hoje.AddDays(20));
        Assert.Equal(12, Saldo(p.Id));

        // The 8 units leave in expiry order: all 5 from CEDO (10 days), both units of MEIO (20
        // days), then 1 from TARDE (60 days). That leaves (0, 0, 4).
        estoque.Movimentar(p.Id, TipoMovimento.Saida, 8, usuarioId: Admin);

        // incluirZerados is needed here because the two emptied lots would otherwise be left out
        // of the listing.
        var lotes = s.ListarLotes(p.Id, incluirZerados: true).ToDictionary(l => l.Numero, l => l.Quantidade);
        Assert.Equal((0m, 0m, 4m), (lotes["CEDO"], lotes["MEIO"], lotes["TARDE"]));
        Assert.Equal(m.LoteId, s.ListarLotes(p.Id, incluirZerados: true).Single(l => l.Numero == "MEIO").Id);
        Assert.Equal(4, Saldo(p.Id));
        // Filtered by product code instead of id. Only TARDE comes back: the other two lots are
        // empty and hidden by default, and TARDE's 60 days fall inside the 90-day window.
        var lista = s.ListarLotes(null, p.Codigo, venceEmDias: 90);
        Assert.Equal(tarde.Id, Assert.Single(lista).Id);
        // The Guid in the file name keeps parallel or repeated runs from sharing a file.
        var arquivo = Path.Combine(Path.GetTempPath(), $"lotes-{Guid.NewGuid():N}.csv");
        new CsvRelatorio().Salvar(s.RelatorioLotes(lista, "teste"), arquivo);
        Assert.Contains("TARDE", File.ReadAllText(arquivo));
        File.Delete(arquivo);
    }

    [Fact]
    public void Lote_recusa_validade_vencida_validade_diferente_e_produto_sem_lote()
    {
        var s = Servico();
        var p = ProdutosTestes.Novo(lote: true);
        // An expiry date before today is refused on a normal entry.
        Assert.Throws<RegraNegocioException>(() => s.EntradaLote(p.Id, "V", null, Hoje.AddDays(-1), 1, null, null, null, Admin));
        s.EntradaLote(p.Id, "A1", null, Hoje.AddDays(30), 1, null, null, null, Admin);
        // "a1" is treated as the same lot as "A1", so the comparison ignores case, and a different
        // expiry for an existing lot number is refused.
        Assert.Throws<RegraNegocioException>(() => s.EntradaLote(p.Id, "a1", null, Hoje.AddDays(31), 1, null, null, null, Admin));
        var semLote = ProdutosTestes.Novo();
        // Products created without lot control refuse lot entries.
        Assert.Throws<RegraNegocioException>(() => s.EntradaLote(semLote.Id, "X", null, null, 1, null, null, null, Admin));
        // Only the single unit of A1 reached the stock; the three refused entries changed nothing.
        Assert.Equal(1, Saldo(p.Id));
    }

    [Fact]
    public void Lote_vencido_baixado_sai_do_estoque_como_perda_por_vencimento()
    {
        var s = Servico();
        var p = ProdutosTestes.Novo(estoque: 6, lote: true);
        // Saldo que já estava na prateleira: só a identificação aceita lote vencido.
        var vencido = s.EntradaLote(p.Id, "VELHO", null, Hoje.AddDays(-2), 4, null, null, null, Admin, somenteIdentificar: true);
        Assert.Equal(6, Saldo(p.Id));
        // The part not assigned to any lot is 6 - 4 = 2.
        Assert.Equal(2, s.SaldoSemLote(p.Id));
        Assert.Contains(s.ListarLotes(somenteVencidos: true), l => l.Id == vencido.Id && l.Vencido);

        // Writing off the expired lot removes its 4 units from stock as a loss with reason
        // Vencimento: balance 6 goes to 2.
        var mov = s.BaixarVencimento(vencido.Id, null, "descarte", Admin);

        Assert.Equal((6m, 2m, MotivoMovimento.Vencimento), (mov.SaldoAnterior, mov.SaldoPosterior, mov.Motivo));
        Assert.Empty(s.ListarLotes(p.Id));
        // The loss report for today keeps the lot number and quantity of the write-off.
        var perda = Assert.Single(s.ListarPerdas(DateTime.Today, DateTime.Today, produtoId: p.Id));
        Assert.Equal(("VELHO", 4m), (perda.Lote, perda.Quantidade));
        // The lot is already empty, so a second write-off is refused.
        Assert.Throws<RegraNegocioException>(() => s.BaixarVencimento(vencido.Id, null, null, Admin));
    }

    [Fact]
    public void Ajuste_de_lote_nao_muda_o_estoque_e_nao_passa_do_saldo()
    {
        var s = Servico();
        var p = ProdutosTestes.Novo(estoque: 5, lote: true);
        // 3 of the 5 units on hand are labelled as lot L, which leaves 2 without a lot.
        var l = s.EntradaLote(p.Id, "L", null, null, 3, null, null, null, Admin, somenteIdentificar: true);
        // 6 units in a lot would exceed the product's total of 5, so the adjustment is refused.
        Assert.Throws<RegraNegocioException>(() => s.AjustarLote(l.Id, 6, "conferência", Admin));
        // Adjusting to 1 changes only the lot's quantity. The product total stays 5, and now 4
        // units are without a lot.
        s.AjustarLote(l.Id, 1, "conferência", Admin);
        Assert.Equal(1, Assert.Single(s.ListarLotes(p.Id)).Quantidade);
        Assert.Equal(5, Saldo(p.Id));
        // Identifying 5 more would need 5 units without a lot, but only 4 remain, so it is
        // refused.
        Assert.Throws<RegraNegocioException>(() => s.EntradaLote(p.Id, "M", null, null, 5, null, null, null, Admin, somenteIdentificar: true));
    }

    [Fact]
    public void Perda_por_motivo_aparece_no_relatorio_do_periodo()
    {
        var s = Servico();
        var p = ProdutosTestes.Novo(estoque: 10, custo: 2.5m);

        // With unit cost 2.5, each loss lowers stock and is valued at cost: 10 - 3 - 1 = 6 units
        // left.
        s.RegistrarPerda(p.Id, MotivoMovimento.Furto, 3, null, "gôndola", Admin);
        s.RegistrarPerda(p.Id, MotivoMovimento.Quebra, 1, null, null, Admin);

        Assert.Equal(6, Saldo(p.Id));
        var furtos = s.ListarPerdas(DateTime.Today, DateTime.Today, MotivoMovimento.Furto, busca: p.Codigo);
        // The theft filter returns only the theft line: 3 units × 2.5 = 7.5.
        Assert.Equal((3m, 7.5m), (Assert.Single(furtos).Quantidade, furtos[0].Valor));
        var rel = s.RelatorioPerdas(DateTime.Today, DateTime.Today, null, p.Codigo);
        Assert.Equal(2, rel.Linhas.Count);
        // Both losses together are 4 × 2.5 = 10, and the summary text formats it with a decimal
        // comma.
        Assert.Contains(rel.Resumo, r => r.Item1 == "Total ao custo" && r.Item2.Contains("10,00"));
        // The panel adds up the month's losses across the whole shared database, so other tests
        // can only push it above this test's 10.
        Assert.True(s.ResumoPainel().PerdasMesValor >= 10);
        var arquivo = Path.Combine(Path.GetTempPath(), $"perdas-{p.Id}.pdf");
        new PdfRelatorio().Salvar(s.RelatorioPerdas(DateTime.Today, DateTime.Today, null, p.Codigo, true), arquivo);
        Assert.True(new FileInfo(arquivo).Length > 0);
        File.Delete(arquivo);

        // Mais que o saldo, motivo que não é perda e período passado.
        Assert.Throws<RegraNegocioException>(() => s.RegistrarPerda(p.Id, MotivoMovimento.Perda, 7, null, null, Admin));
        // Transferencia is not accepted as a loss reason, while Furto, Quebra and Vencimento are.
        Assert.Throws<RegraNegocioException>(() => s.RegistrarPerda(p.Id, MotivoMovimento.Transferencia, 1, null, null, Admin));
        // Every loss was recorded today, so a window ending yesterday finds none.
        Assert.Empty(s.ListarPerdas(DateTime.Today.AddDays(-9), DateTime.Today.AddDays(-1), busca: p.Codigo));
    }

    [Fact]
    public void Perda_sem_lote_escolhido_sai_do_lote_que_vence_antes()
    {
        var s = Servico();
        var p = ProdutosTestes.Novo(lote: true);
        var cedo = s.EntradaLote(p.Id, "C", null, Hoje.AddDays(5), 2, null, null, null, Admin);
        s.EntradaLote(p.Id, "T", null, Hoje.AddDays(50), 2, null, null, null, Admin);

        // With no lot given, the 2 units come from C, which expires in 5 days, and not from T,
        // which expires in 50.
        var mov = s.RegistrarPerda(p.Id, MotivoMovimento.Quebra, 2, null, null, Admin);

        Assert.Equal(cedo.Id, mov.LoteId);
        Assert.Equal("T", Assert.Single(s.ListarLotes(p.Id)).Numero);
    }

    /// <summary>
    /// Creates a category with a unique name and two products in it, with stock 10 and 4, to give
    /// each inventory test a scope of its own.
    /// </summary>
    private static (Categoria Cat, Produto A, Produto B) Escopo()
    {
        var cat = new CategoriaServico().Salvar(0, "Inv " + Guid.NewGuid().ToString("N")[..10], Admin);
        var produtos = new ProdutoServico();
        Produto NaCategoria(decimal estoque)
        {
            var p = ProdutosTestes.Novo(estoque: estoque);
            p.CategoriaId = cat.Id;
            // The product is saved again after CategoriaId is set, with a set that names only that
            // field.
            return produtos.Salvar(p, new HashSet<string> { "CategoriaId" }, 0, Admin);
        }
        // Returns products A and B as the first and second items of the tuple.
        return (cat, NaCategoria(10), NaCategoria(4));
    }

    [Fact]
    public void Inventario_finalizado_ajusta_o_estoque_ao_contado_preservando_as_vendas_da_contagem()
    {
        var s = Servico();
        var (cat, a, b) = Escopo();
        // Opening the count takes a snapshot of every product in the category, so the total is 2.
        var inv = s.NovoInventario(null, cat.Id, "corredor 3", Admin);
        Assert.Equal((2, true), (inv.Total, inv.Aberto));
        Assert.Contains(s.ListarInventarios(), i => i.Id == inv.Id);
        // While an inventory is open on a category, a second one on the same category is refused.
        Assert.Throws<RegraNegocioException>(() => s.NovoInventario(null, cat.Id, null, Admin));

        s.Contar(inv.Id, a.Id, 5, false, Admin);
        // The true flag adds to the earlier count, so A's count becomes 5 + 3 = 8.
        s.Contar(inv.Id, a.Id, 3, true, Admin);
        // Venda durante a contagem: fica preservada no ajuste.
        new EstoqueServico().Movimentar(a.Id, TipoMovimento.Saida, 2, usuarioId: Admin);
        // SaldoSistema stays at the 10 taken when the inventory opened, even though 2 units were
        // just sold.
        Assert.Equal((8m, 10m), (s.ObterItem(inv.Id, a.Id)!.Contado, s.ObterItem(inv.Id, a.Id)!.SaldoSistema));

        // A is counted and B is still pending.
        Assert.Equal((1, 1, 10m), (s.ObterInventario(inv.Id).Contados, s.ObterInventario(inv.Id).Pendentes, s.ObterInventario(inv.Id).ValorFaltas));

        // zerarNaoContados sets products that were never counted to zero.
        var r = s.FinalizarInventario(inv.Id, zerarNaoContados: true, Admin);

        // O contado menos a venda feita durante a contagem; o não contado, zerado a pedido.
        Assert.Equal((2, 1), (r.Ajustados, r.Zerados));
        // A ends at 8 counted - 2 sold during the count = 6. B was never counted, so it is set to
        // 0.
        Assert.Equal((6m, 0m), (Saldo(a.Id), Saldo(b.Id)));
        // Index 0 is taken as A's latest movement of the day, which is the inventory adjustment.
        var mov = new EstoqueServico().ListarMovimentos(DateTime.Today, DateTime.Today, a.Id)[0];
        Assert.Equal((TipoMovimento.Inventario, $"INV {inv.Id}"), (mov.Tipo, mov.Documento));
        Assert.Equal(StatusInventario.Finalizado, s.ObterInventario(inv.Id).Status);
        // A finished inventory refuses further counts.
        Assert.Throws<RegraNegocioException>(() => s.Contar(inv.Id, a.Id, 1, false, Admin));
        var arquivo = Path.Combine(Path.GetTempPath(), $"inventario-{inv.Id}.pdf");
        new PdfRelatorio().Salvar(s.RelatorioInventario(inv.Id, false), arquivo);
        Assert.True(new FileInfo(arquivo).Length > 0);
        File.Delete(arquivo);
    }

    [Fact]
    public void Inventario_cancelado_ou_sem_contagem_nao_muda_o_estoque()
    {
        var s = Servico();
        var (cat, a, b) = Escopo();
        var inv = s.NovoInventario("Recontagem", cat.Id, null, Admin);
        // An inventory with nothing counted cannot be finished.
        Assert.Throws<RegraNegocioException>(() => s.FinalizarInventario(inv.Id, false, Admin));
        s.Contar(inv.Id, a.Id, 1, false, Admin);
        // Clearing A's count puts it back to not counted.
        s.LimparContagem(inv.Id, a.Id, Admin);
        // A count of zero is a real count, not a cleared one.
        s.Contar(inv.Id, b.Id, 0, false, Admin);

        // Cancelling discards every count, so neither saldo changes.
        s.CancelarInventario(inv.Id, "escopo errado", Admin);

        Assert.Equal((10m, 4m), (Saldo(a.Id), Saldo(b.Id)));
        Assert.Equal(StatusInventario.Cancelado, s.ObterInventario(inv.Id).Status);
        // The default listing leaves cancelled inventories out.
        Assert.DoesNotContain(s.ListarInventarios(), i => i.Id == inv.Id);
        Assert.Throws<RegraNegocioException>(() => s.FinalizarInventario(inv.Id, false, Admin));
        // Cancelado, o escopo volta a aceitar outra contagem; o produto de fora da categoria é recusado.
        var outro = s.NovoInventario(null, cat.Id, null, Admin);
        // Counting a product outside the inventory's category is refused.
        Assert.Throws<RegraNegocioException>(() => s.Contar(outro.Id, ProdutosTestes.Novo().Id, 1, false, Admin));
        // Cancelled so that no open inventory is left behind on the shared database.
        s.CancelarInventario(outro.Id, null, Admin);
    }

    [Fact]
    public void Transferencia_move_o_saldo_entre_depositos_e_recusa_mais_do_que_a_origem_tem()
    {
        BancoDeTeste.Garantir();
        var ts = new TransferenciaServico();
        var sufixo = Guid.NewGuid().ToString("N")[..8];
        // The Guid suffix keeps names unique across runs.
        var fundos = ts.SalvarDeposito(0, "Fundos " + sufixo, true, Admin);
        var camara = ts.SalvarDeposito(0, "Câmara " + sufixo, true, Admin);
        // The same name in different case is refused as a duplicate.
        Assert.Throws<RegraNegocioException>(() => ts.SalvarDeposito(0, "FUNDOS " + sufixo, true, Admin));
        // All stock of a new product starts in the single default warehouse.
        var padrao = ts.ListarDepositos().Single(d => d.Padrao).Id;
        var p = ProdutosTestes.Novo(estoque: 10);

        ts.Transferir(p.Id, padrao, fundos.Id, 6, null, Admin);
        // After these two moves: default 10 - 6 = 4, Fundos 6 - 4 = 2, Câmara 4. Transfers never
        // change the product's total of 10.
        ts.Transferir(p.Id, fundos.Id, camara.Id, 4, "câmara fria", Admin);

        var saldos = ts.SaldosDoProduto(p.Id).ToDictionary(x => x.DepositoId, x => x.Quantidade);
        Assert.Equal((4m, 2m, 4m), (saldos[padrao], saldos[fundos.Id], saldos[camara.Id]));
        Assert.Equal(10, Saldo(p.Id));
        // Fundos holds only 2, so moving 3 fails with a message about insufficient balance.
        Assert.Contains("Saldo insuficiente", Assert.Throws<RegraNegocioException>(() =>
            ts.Transferir(p.Id, fundos.Id, camara.Id, 3, null, Admin)).Message);
        // Origin and destination must differ.
        Assert.Throws<RegraNegocioException>(() => ts.Transferir(p.Id, camara.Id, camara.Id, 1, null, Admin));
        // Fundos's history for the day has both transfers, one in and one out.
        Assert.Equal(2, ts.Historico(DateTime.Today, DateTime.Today, fundos.Id).Count(t => t.ProdutoId == p.Id));

        // Com saldo não inativa; com histórico não exclui; o padrão não se exclui.
        Assert.Throws<RegraNegocioException>(() => ts.SalvarDeposito(fundos.Id, fundos.Nome, false, Admin));
        // Câmara has transfer history, so it cannot be deleted.
        Assert.Throws<RegraNegocioException>(() => ts.ExcluirDeposito(camara.Id, Admin));
        Assert.Throws<RegraNegocioException>(() => ts.ExcluirDeposito(padrao, Admin));
        // A new warehouse with no balance and no history can be deleted.
        var vazio = ts.SalvarDeposito(0, "Vazio " + sufixo, true, Admin);
        ts.ExcluirDeposito(vazio.Id, Admin);
        Assert.DoesNotContain(ts.ListarDepositos(), d => d.Id == vazio.Id);
    }

    [Fact]
    public void Venda_maior_que_o_deposito_padrao_baixa_dos_outros_depositos()
    {
        BancoDeTeste.Garantir();
        var ts = new TransferenciaServico();
        var dep = ts.SalvarDeposito(0, "Reserva " + Guid.NewGuid().ToString("N")[..8], true, Admin);
        var padrao = ts.ListarDepositos().Single(d => d.Padrao).Id;
        var p = ProdutosTestes.Novo(estoque: 5);
        // Leaves 1 unit in the default warehouse and 4 in Reserva.
        ts.Transferir(p.Id, padrao, dep.Id, 4, null, Admin);

        // The sale takes the 1 unit from the default warehouse and the remaining 2 from Reserva,
        // which leaves (0, 2). The movement's note names the other warehouse it drew from.
        var m = new EstoqueServico().Movimentar(p.Id, TipoMovimento.Saida, 3, usuarioId: Admin);

        Assert.Contains("Reserva", m.Observacao);
        var saldos = ts.SaldosDoProduto(p.Id).ToDictionary(x => x.DepositoId, x => x.Quantidade);
        Assert.Equal((0m, 2m), (saldos[padrao], saldos[dep.Id]));
    }
}
