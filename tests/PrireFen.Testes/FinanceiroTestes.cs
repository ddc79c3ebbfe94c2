/*
 * Tests the financial module: payable and receivable titles split into installments, payments
 * (baixas) and their reversal, accounts, transfers and statements, cash flow and income statement
 * (DRE), OFX import and reconciliation, the chart of accounts and cost centres, and the rules that
 * refuse bad input. FinanceiroBase supplies the shared service, Admin() (which also ensures the
 * default chart), unique names and today's date. Every test writes to the same database, so
 * assertions either use uniquely named records or compare a total before and after the test's own
 * changes.
 */
using PrireFen.Dados;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Apoio dos testes do financeiro: o banco com os padrões, o administrador e contas novas.</summary>
public abstract class FinanceiroBase
{
    /// <summary>
    /// One service instance for all tests; the state it works on is in the database.
    /// </summary>
    protected static readonly FinanceiroServico Svc = new();

    /// <summary>O banco compartilhado com o plano padrão, como a página Financeiro o prepara ao abrir.</summary>
    protected static int Admin()
    {
        var id = BancoDeTeste.Admin.Id;
        // Called on every Admin() so that Plano("...") lookups can rely on the default chart codes
        // existing.
        FinanceiroServico.GarantirPadroes();
        return id;
    }

    /// <summary>
    /// Adds an 8-character hexadecimal suffix so that records from different runs never collide.
    /// </summary>
    protected static string Unico(string nome) => nome + " " + Guid.NewGuid().ToString("N")[..8];

    protected static ContaFinanceira Conta(string nome, DateOnly dataSaldo, decimal saldo = 0) =>
        Svc.SalvarConta(new ContaFinanceira { Nome = Unico(nome), SaldoInicial = saldo, DataSaldoInicial = dataSaldo }, Admin());

    /// <summary>
    /// Single throws if the code is missing or appears twice.
    /// </summary>
    protected static PlanoConta Plano(string codigo) => Svc.ListarPlanos(true).Single(p => p.Codigo == codigo);

    protected static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Today);
}

public class FinanceiroTitulosTestes : FinanceiroBase
{
    [Fact]
    public void Conta_a_pagar_em_tres_parcelas_baixada_em_parte_depois_toda_e_estornada()
    {
        var adm = Admin();
        Assert.True(Modulos.Ativo("financeiro"));
        var conta = Conta("Banco", Hoje.AddDays(-10), 1000m);
        var desc = Unico("Aluguel");
        Svc.Criar(new NovoTituloDados
        {
            Tipo = TipoTitulo.Pagar, Descricao = desc, PessoaNome = "Imobiliária", PlanoContaId = Plano("4.1.01").Id,
            ValorTotal = 100m, Parcelas = 3, PrimeiroVencimento = new DateOnly(2031, 1, 31)
        }, adm);

        var lista = Svc.ListarTitulos(new FiltroTitulos { Tipo = TipoTitulo.Pagar, Busca = desc });
        // The rounding cent goes to the first installment: 33.34 + 33.33 + 33.33 = 100.
        Assert.Equal(new[] { 33.34m, 33.33m, 33.33m }, lista.Select(t => t.Valor));
        // Each due date comes from the first one, so a month-end date falls back to the shorter
        // month's last day and returns to day 31 in the month after.
        Assert.Equal(new[] { new DateOnly(2031, 1, 31), new DateOnly(2031, 2, 28), new DateOnly(2031, 3, 31) }, lista.Select(t => t.Vencimento));

        var p1 = lista[0];
        Svc.Baixar(new BaixaDados { TituloId = p1.Id, Principal = 10m, ContaFinanceiraId = conta.Id, Forma = FormaPagamento.Pix }, adm);
        Assert.Equal(StatusTitulo.Parcial, Svc.ObterTitulo(p1.Id)!.Status);
        // 10 + 23.34 settles the 33.34 principal. The extra 1 of interest is tracked apart from
        // ValorPago.
        var ultima = Svc.Baixar(new BaixaDados { TituloId = p1.Id, Principal = 23.34m, Juros = 1m, ContaFinanceiraId = conta.Id, Forma = FormaPagamento.Dinheiro }, adm);
        var quitado = Svc.ObterTitulo(p1.Id)!;
        Assert.Equal((StatusTitulo.Quitado, 33.34m, 1m), (quitado.Status, quitado.ValorPago, quitado.JurosPagos));
        // Interest leaves the account along with the principal: 1000 - 10 - (23.34 + 1).
        Assert.Equal(1000m - 10m - 24.34m, Svc.Saldo(conta.Id));

        // Reversing the last payment undoes both its principal and its interest and reopens the
        // installment.
        Svc.Estornar(ultima.Id, "pago em duplicidade", adm);
        var reaberto = Svc.ObterTitulo(p1.Id)!;
        Assert.Equal((StatusTitulo.Parcial, 10m, 0m), (reaberto.Status, reaberto.ValorPago, reaberto.JurosPagos));
        Assert.Equal(990m, Svc.Saldo(conta.Id));
        var baixas = Svc.ListarBaixas(p1.Id);
        // Payments are listed in order; only the reversed second one is flagged.
        Assert.Equal(new[] { false, true }, baixas.Select(b => b.Estornada));
    }

    [Fact]
    public void Editar_cancelar_as_demais_parcelas_e_exportar_a_lista()
    {
        var adm = Admin();
        var conta = Conta("Caixa", Hoje.AddDays(-1));
        // Taken before the test adds anything, so that later checks measure only this test's
        // change on the shared database.
        var antes = Svc.Resumo(TipoTitulo.Receber, null, null);
        var desc = Unico("Mensalidade");
        Svc.Criar(new NovoTituloDados
        {
            Tipo = TipoTitulo.Receber, Descricao = desc, PessoaNome = "Cliente avulso",
            ValorTotal = 90m, Parcelas = 3, PrimeiroVencimento = Hoje, IntervaloDias = 15
        }, adm);
        var filtro = new FiltroTitulos { Tipo = TipoTitulo.Receber, Busca = desc, Situacao = SituacaoFiltroTitulo.Todos };
        var lista = Svc.ListarTitulos(filtro);
        // IntervaloDias 15 spaces the three due dates 0, 15 and 30 days from today.
        Assert.Equal(new[] { 0, 15, 30 }, lista.Select(t => t.Vencimento.DayNumber - Hoje.DayNumber));
        Svc.Editar(lista[0].Id, new EdicaoTituloDados { Descricao = desc, Valor = 40m, Emissao = lista[0].Emissao,
            Vencimento = Hoje, PessoaNome = "Cliente avulso" }, adm);
        // With the first installment edited to 40 and 5 received, 35 is still due today.
        Svc.Baixar(new BaixaDados { TituloId = lista[0].Id, Principal = 5m, ContaFinanceiraId = conta.Id }, adm);
        var resumo = Svc.Resumo(TipoTitulo.Receber, null, null);
        // Only the first installment is due today, so VenceHoje grows by 35 and the amount settled
        // in the period by 5.
        Assert.Equal((antes.VenceHoje + 35m, antes.QuitadoPeriodo + 5m), (resumo.VenceHoje, resumo.QuitadoPeriodo));

        // Cancelling from an installment that has payments is refused.
        var erro = Assert.Throws<RegraNegocioException>(() => Svc.Cancelar(lista[0].Id, "desistiu", adm, demaisParcelas: true));
        Assert.Contains("baixas", erro.Message);
        // Cancelling from the second installment also cancels the third and returns the count of
        // 2.
        Assert.Equal(2, Svc.Cancelar(lista[1].Id, "desistiu", adm, demaisParcelas: true));
        lista = Svc.ListarTitulos(filtro);
        Assert.Equal(new[] { StatusTitulo.Parcial, StatusTitulo.Cancelado, StatusTitulo.Cancelado }, lista.Select(t => t.Status));
        Assert.Equal((40m, 35m), (lista[0].Valor, lista[0].Saldo));

        var rel = FinanceiroServico.RelatorioTitulos(TipoTitulo.Receber, lista, "Todos");
        var arquivo = Path.Combine(Directory.CreateTempSubdirectory("fin").FullName, "r.csv");
        ExportadorCsv.Salvar(rel, arquivo);
        var csv = File.ReadAllLines(arquivo);
        // One header line plus the three titles; the status is the last column.
        Assert.Equal(4, csv.Length);
        Assert.Contains(desc, csv[1]);
        Assert.EndsWith("Cancelado", csv[3]);
    }
}

public class FinanceiroContasTestes : FinanceiroBase
{
    [Fact]
    public void Receita_despesa_e_transferencia_movem_o_saldo_e_o_extrato_das_contas()
    {
        var adm = Admin();
        var dia = Hoje.AddDays(-5);
        // Both accounts start counting five days ago, Caixa with 200 and Banco with 1000.
        var caixa = Conta("Caixa", dia, 200m);
        var banco = Conta("Banco", dia, 1000m);
        Svc.LancarAvulso(new LancamentoDados { Tipo = TipoMovimentoFinanceiro.Entrada, ContaFinanceiraId = caixa.Id, Data = dia,
            Valor = 50m, Descricao = "Serviço", PlanoContaId = Plano("1.1.02").Id }, adm);
        var luz = Svc.LancarAvulso(new LancamentoDados { Tipo = TipoMovimentoFinanceiro.Saida, ContaFinanceiraId = banco.Id, Data = dia.AddDays(1),
            Valor = 80m, Descricao = "Conta de luz", PlanoContaId = Plano("4.1.02").Id }, adm);
        // Running balances: Caixa 200 + 50 - 150 = 100, Banco 1000 - 80 + 150 = 1070.
        var grupo = Svc.Transferir(caixa.Id, banco.Id, dia.AddDays(2), 150m, "depósito", adm);

        Assert.Equal(100m, Svc.Saldo(caixa.Id));
        Assert.Equal(1070m, Svc.Saldo(banco.Id));
        var extrato = Svc.Extrato(banco.Id, dia, Hoje);
        Assert.Equal((1000m, 150m, 80m, 1070m), (extrato.SaldoAnterior, extrato.Creditos, extrato.Debitos, extrato.SaldoFinal));
        // Statement lines in date order carry a running balance: 1000 - 80 = 920, then + 150 =
        // 1070.
        Assert.Equal(new[] { 920m, 1070m }, extrato.Linhas.Select(l => l.Saldo));
        // The transfer's line carries the group id that Transferir returned.
        Assert.Equal(grupo, extrato.Linhas[1].Transferencia);
        var csv = Path.Combine(Directory.CreateTempSubdirectory("fin").FullName, "extrato.csv");
        ExportadorCsv.Salvar(FinanceiroServico.RelatorioExtrato(extrato), csv);
        Assert.Equal(4, File.ReadAllLines(csv).Length);

        Svc.DefinirConciliado(luz.Id, true, adm);
        Assert.True(Svc.Extrato(banco.Id, dia, Hoje).Linhas[0].Conciliado);
        // A reconciled movement cannot be deleted until it is marked unreconciled.
        Assert.Throws<RegraNegocioException>(() => Svc.ExcluirMovimento(luz.Id, adm));
        Svc.DefinirConciliado(luz.Id, false, adm);
        Svc.ExcluirMovimento(luz.Id, adm);
        // Excluir uma ponta da transferência leva as duas.
        Svc.ExcluirMovimento(Svc.Extrato(caixa.Id, dia, Hoje).Linhas.Single(l => l.Transferencia == grupo).Id, adm);
        Assert.Equal((250m, 1000m), (Svc.Saldo(caixa.Id), Svc.Saldo(banco.Id)));
        Assert.Equal(250m, Svc.ListarContas().Single(c => c.Conta.Id == caixa.Id).Saldo);
    }
}

public class FinanceiroFluxoDreTestes : FinanceiroBase
{
    [Fact]
    public void Fluxo_e_dre_do_periodo_somam_os_movimentos_por_grupo()
    {
        var adm = Admin();
        // The test writes only in a fixed month, so the realized totals below can be exact.
        var de = new DateOnly(2003, 3, 1);
        var a = Conta("Banco", de, 500m);
        var b = Conta("Maquininha", de);
        // Posts to account c on day `dia` of that month, with an optional chart-of-accounts id.
        void Lancar(ContaFinanceira c, int dia, TipoMovimentoFinanceiro tipo, decimal valor, int? plano) =>
            Svc.LancarAvulso(new LancamentoDados { Tipo = tipo, ContaFinanceiraId = c.Id, Data = de.AddDays(dia - 1),
                Valor = valor, Descricao = "mov", PlanoContaId = plano }, adm);
        Lancar(a, 5, TipoMovimentoFinanceiro.Entrada, 300m, Plano("1.1.02").Id);
        Lancar(a, 6, TipoMovimentoFinanceiro.Saida, 120m, Plano("4.1.01").Id);
        Lancar(a, 7, TipoMovimentoFinanceiro.Saida, 10m, Plano("5.1.01").Id);
        // Realized outflows are 120 + 10 + 40 = 170 against 300 in.
        Lancar(a, 10, TipoMovimentoFinanceiro.Saida, 40m, Plano("3.1.01").Id);
        // Repasse das vendas do PDV (plano neutro) e transferência ficam fora do fluxo e da DRE.
        Lancar(b, 8, TipoMovimentoFinanceiro.Entrada, 70m, Svc.ObterPlanosNeutros().RepassePdv);
        // This transfer, like the 70 from the pass-through plan, moves money between accounts and
        // stays out of both reports.
        Svc.Transferir(a.Id, b.Id, de.AddDays(8), 100m, null, adm);

        var f = Svc.CalcularFluxo(de, new DateOnly(2003, 3, 31), AgrupamentoFluxo.Diario);
        // Daily grouping yields one line per day of the month, 31 in all.
        Assert.Equal(31, f.Linhas.Count);
        Assert.Equal((300m, 170m, 0m, 0m), (f.EntradasRealizadas, f.SaidasRealizadas, f.EntradasPrevistas, f.SaidasPrevistas));
        // The period's net is 300 - 170 = 130 on top of the opening balance.
        Assert.Equal(f.SaldoInicial + 130m, f.Linhas[^1].Acumulado);
        // Index 5 is day 6, which holds only the 120 rent.
        Assert.Equal(-120m, f.Linhas[5].Saldo);
        Assert.Equal(new[] { ("Prestação de serviços", 300m, 0m), ("Aluguel", 0m, 120m), ("Compras de mercadorias para revenda", 0m, 40m), ("Tarifas bancárias", 0m, 10m) },
            f.Categorias.Select(c => (c.Categoria, c.Entradas, c.Saidas)));
        var mensal = Svc.CalcularFluxo(de, new DateOnly(2003, 4, 30), AgrupamentoFluxo.Mensal);
        // Monthly grouping over two months: the 130 in the first and nothing in the second.
        Assert.Equal(new[] { 130m, 0m }, mensal.Linhas.Select(l => l.Saldo));

        var d = Svc.CalcularDre(de, new DateOnly(2003, 3, 31));
        // Revenue is 300. Only rent counts as operating expense, so the operating result is 180.
        // Bank fees enter as a financial result of -10, which leaves 170 net.
        Assert.Equal((300m, 300m, 0m, 120m, 180m, -10m, 170m), (d.ReceitaBruta, d.ReceitaLiquida, d.Cmv, d.DespesasOperacionais,
            d.ResultadoOperacional, d.ResultadoFinanceiro, d.ResultadoLiquido));
        // The 40 of merchandise purchases is reported apart and not as cost of goods sold, and the
        // margin is 170 / 300 = 56.67%.
        Assert.Equal((40m, 56.67m, 0), (d.ComprasMercadorias, d.MargemLiquida, d.LancamentosSemClassificacao));
        Assert.Contains(d.Linhas, l => l.Descricao == "4.1.01 Aluguel" && l.Valor == -120m && l.Nivel == 1);

        var pasta = Directory.CreateTempSubdirectory("fin").FullName;
        ExportadorPdf.Salvar(FinanceiroServico.RelatorioDre(d), Path.Combine(pasta, "dre.pdf"));
        ExportadorCsv.Salvar(FinanceiroServico.RelatorioFluxo(f), Path.Combine(pasta, "fluxo.csv"));
        Assert.True(new FileInfo(Path.Combine(pasta, "dre.pdf")).Length > 1000);
        // One line more than the 31 daily rows.
        Assert.Equal(32, File.ReadAllLines(Path.Combine(pasta, "fluxo.csv")).Length);
    }
}

public class FinanceiroConciliacaoTestes : FinanceiroBase
{
    /// <summary>
    /// Three OFX transactions: a debit with a dot decimal and a time zone suffix on its date, a
    /// credit written with a thousands dot and a decimal comma, and a debit with a decimal comma.
    /// The ledger balance equals their sum.
    /// </summary>
    private const string Ofx = """
        OFXHEADER:100
        DATA:OFXSGML
        <OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><BANKACCTFROM><BANKID>336<BRANCHID>0001<ACCTID>12345</BANKACCTFROM>
        <BANKTRANLIST><DTSTART>20240301<DTEND>20240331
        <STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20240305120000[-3:BRT]<TRNAMT>-80.00<FITID>A1<MEMO>CONTA DE LUZ
        <STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20240306<TRNAMT>1.234,56<FITID>A2<MEMO>CIELO VENDAS
        <STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20240307<TRNAMT>-12,90<FITID>A3<MEMO>TARIFA PACOTE
        </BANKTRANLIST><LEDGERBAL><BALAMT>1141.66<DTASOF>20240331</LEDGERBAL>
        </STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>
        """;

    [Fact]
    public void Extrato_ofx_lido_casa_o_lancamento_existente_e_cria_os_demais()
    {
        var adm = Admin();
        var conta = Conta("Banco C6", new DateOnly(2024, 3, 1));
        // Entered one day before the bank debit, with a different description, yet it is still
        // matched by value and a nearby date.
        var luz = Svc.LancarAvulso(new LancamentoDados { Tipo = TipoMovimentoFinanceiro.Saida, ContaFinanceiraId = conta.Id,
            Data = new DateOnly(2024, 3, 4), Valor = 80m, Descricao = "Energia", PlanoContaId = Plano("4.1.02").Id }, adm);
        var arquivo = Path.Combine(Directory.CreateTempSubdirectory("ofx").FullName, "extrato.ofx");
        File.WriteAllText(arquivo, Ofx);

        var extrato = LeitorOfx.LerArquivo(arquivo);
        // The reader takes the bank and account identifiers and the closing balance from the file.
        Assert.Equal(("336", "12345", 1141.66m), (extrato.Banco, extrato.Conta, extrato.SaldoFinal));
        var itens = Svc.PrepararConciliacao(conta.Id, extrato);
        // The existing 80 is matched, and the other two transactions are new.
        Assert.Equal(new[] { SituacaoConciliacao.Correspondencia, SituacaoConciliacao.Nova, SituacaoConciliacao.Nova }, itens.Select(i => i.Situacao));
        Assert.Equal(luz.Id, itens[0].MovimentoId);
        var neutros = Svc.ObterPlanosNeutros();
        Assert.Equal(neutros.RepassePdv, itens[1].PlanoSugeridoId);
        // The credit's thousands dot and decimal comma are read as 1234.56.
        Assert.Equal(1234.56m, itens[1].Transacao.Valor);

        // The match is confirmed, the credit takes the suggested pass-through plan, and the fee
        // gets an expense plan.
        var r = Svc.ConfirmarConciliacao(conta.Id, new List<ConfirmacaoOfx>
        {
            new(itens[0].Transacao, itens[0].MovimentoId, null),
            new(itens[1].Transacao, null, itens[1].PlanoSugeridoId),
            new(itens[2].Transacao, null, Plano("5.1.01").Id)
        }, adm);
        // Judging by this and the later test, the fields are matched, created and ignored.
        Assert.Equal(new ResultadoConciliacao(1, 2, 0), r);
        // 0 - 80 + 1234.56 - 12.90 = 1141.66, the bank's own closing balance.
        Assert.Equal(1141.66m, Svc.SaldoEm(conta.Id, new DateOnly(2024, 3, 31)));
        Assert.All(Svc.Extrato(conta.Id, new DateOnly(2024, 3, 1), new DateOnly(2024, 3, 31)).Linhas, l => Assert.True(l.Conciliado));
        // A second import of the same file is recognized by its transaction ids, and every item is
        // reported as already imported.
        Assert.All(Svc.PrepararConciliacao(conta.Id, LeitorOfx.LerArquivo(arquivo)), i => Assert.Equal(SituacaoConciliacao.JaImportado, i.Situacao));
    }
}

public class FinanceiroCadastrosTestes : FinanceiroBase
{
    [Fact]
    public void Conta_do_plano_e_centro_de_custo_gravados_e_listados()
    {
        var adm = Admin();
        // A random code to avoid clashing with codes saved by earlier runs.
        var codigo = "8." + Random.Shared.Next(100, 999) + "." + Random.Shared.Next(10, 99);
        var plano = Svc.SalvarPlano(new PlanoConta { Codigo = codigo, Nome = "Seguros", Natureza = NaturezaConta.Despesa, GrupoDre = GrupoDre.DespesaOperacional }, adm);
        Assert.Contains(Svc.ListarPlanos(), p => p.Id == plano.Id);
        var erro = Assert.Throws<RegraNegocioException>(() => Svc.SalvarPlano(new PlanoConta { Codigo = codigo, Nome = "Outro", Natureza = NaturezaConta.Despesa, GrupoDre = GrupoDre.DespesaOperacional }, adm));
        Assert.Contains("já está em uso", erro.Message);

        var nome = Unico("Cozinha");
        var centro = Svc.SalvarCentro(0, nome, adm);
        Assert.Contains(Svc.ListarCentros(), c => c.Id == centro.Id && c.Nome == nome);
        // Cost centre names are compared ignoring case.
        Assert.Throws<RegraNegocioException>(() => Svc.SalvarCentro(0, nome.ToUpperInvariant(), adm));

        // Toggling an active plan returns false, meaning it is now inactive, and the default
        // listing hides it.
        Assert.False(Svc.AlternarPlano(plano.Id, adm));
        Assert.DoesNotContain(Svc.ListarPlanos(), p => p.Id == plano.Id);
        // A plan or centre never used in a movement can be deleted outright. ListarCentros(true)
        // still leaves out the deleted centre.
        Svc.ExcluirPlano(plano.Id, adm);
        Svc.ExcluirCentro(centro.Id, adm);
        Assert.DoesNotContain(Svc.ListarCentros(true), c => c.Id == centro.Id);
    }

    [Fact]
    public void Entrada_de_nota_com_contas_lanca_o_estoque_e_as_parcelas_a_pagar()
    {
        var adm = Admin();
        var fornecedor = new FornecedorServico().Salvar(new Fornecedor { Nome = Unico("Distribuidora") }, adm);
        var produto = new ProdutoServico().Salvar(new Produto { Codigo = Unico("P").Replace(" ", ""), Nome = Unico("Arroz"), PrecoVenda = 10m, PrecoCusto = 6m }, usuarioId: adm);
        var doc = Random.Shared.Next(100000, 999999).ToString();
        var planoCompra = Svc.PlanoCompraMercadorias();
        // 20 units at 6 are 120, paid in 3 installments every 30 days starting in 30 days.
        var titulos = Svc.EntradaNotaComContas(fornecedor.Id, doc, new[] { new ItemEntradaNota(produto.Id, 20m, 6m) },
            new ContasDaNota { ValorTotal = 120m, Parcelas = 3, PrimeiroVencimento = Hoje.AddDays(30), IntervaloDias = 30, PlanoContaId = planoCompra }, adm);

        // The note posts the 20 units to stock as well as creating the payables.
        Assert.Equal(20m, new ProdutoServico().Listar(produto.Nome).Single().EstoqueAtual);
        var lista = Svc.ListarTitulos(new FiltroTitulos { Tipo = TipoTitulo.Pagar, FornecedorId = fornecedor.Id });
        Assert.Equal(titulos.Select(t => t.Id), lista.Select(t => t.Id));
        // 120 / 3 divides evenly, so no rounding cent appears.
        Assert.Equal(new[] { 40m, 40m, 40m }, lista.Select(t => t.Valor));
        Assert.Equal(new[] { 30, 60, 90 }, lista.Select(t => t.Vencimento.DayNumber - Hoje.DayNumber));
        Assert.All(lista, t => Assert.Equal(($"Compra de mercadorias · NF {doc} · {fornecedor.Nome}", planoCompra, "Entrada de nota"), (t.Descricao, t.PlanoContaId, t.Origem)));
    }
}

public class FinanceiroRegrasTestes : FinanceiroBase
{
    /// <summary>
    /// Runs the action, requires a business-rule refusal and returns its message for matching.
    /// </summary>
    private static string Erro(Action acao) => Assert.Throws<RegraNegocioException>(acao).Message;

    [Fact]
    public void Baixa_recusa_acima_do_saldo_fiado_data_futura_ou_anterior_ao_saldo_inicial_e_estorno_repetido()
    {
        var adm = Admin();
        var conta = Conta("Caixa", Hoje.AddDays(-2));
        // A single receivable of 100; the [0] picks its only installment.
        var t = Svc.Criar(new NovoTituloDados { Tipo = TipoTitulo.Receber, Descricao = Unico("Venda a prazo"), ValorTotal = 100m }, adm)[0];
        // Builds a Pix payment of `valor` into the account, `dias` days from today.
        BaixaDados Baixa(decimal valor, int dias = 0, FormaPagamento forma = FormaPagamento.Pix) =>
            new() { TituloId = t.Id, Principal = valor, Data = Hoje.AddDays(dias), Forma = forma, ContaFinanceiraId = conta.Id };
        Assert.Contains("maior que o saldo", Erro(() => Svc.Baixar(Baixa(100.01m), adm)));
        Assert.Contains("fiado", Erro(() => Svc.Baixar(Baixa(10m, forma: FormaPagamento.Fiado), adm)));
        Assert.Contains("futura", Erro(() => Svc.Baixar(Baixa(10m, 1), adm)));
        // Three days back falls before the account's initial-balance date of two days back.
        Assert.Contains("saldo inicial", Erro(() => Svc.Baixar(Baixa(10m, -3), adm)));

        var b = Svc.Baixar(Baixa(100m), adm);
        var mov = Svc.Extrato(conta.Id, Hoje, Hoje).Linhas.Single();
        // The movement created by a payment can only be removed by reversing that payment.
        Assert.Contains("estorne a baixa", Erro(() => Svc.ExcluirMovimento(mov.Id, adm)));
        Svc.Estornar(b.Id, "cheque devolvido", adm);
        Assert.Contains("já foi estornada", Erro(() => Svc.Estornar(b.Id, "de novo", adm)));
        // The payment's 100 came in and was reversed again, so the balance is back to the initial
        // 0.
        Assert.Equal(0m, Svc.Saldo(conta.Id));
    }

    [Fact]
    public void Gravacoes_do_financeiro_sao_recusadas_ao_perfil_caixa()
    {
        // A new user with the Caixa profile is refused every financial write.
        var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        Assert.Contains("perfil Caixa", Erro(() => Svc.Criar(new NovoTituloDados { Descricao = "x", ValorTotal = 1m }, caixa.Id)));
        Assert.Contains("perfil Caixa", Erro(() => Svc.SalvarConta(new ContaFinanceira { Nome = Unico("x") }, caixa.Id)));
        Assert.Contains("perfil Caixa", Erro(() => Svc.SalvarCentro(0, Unico("x"), caixa.Id)));
    }

    [Fact]
    public void Lancamento_e_plano_respeitam_a_natureza_e_o_que_ja_foi_usado_fica_so_inativavel()
    {
        var adm = Admin();
        var conta = Conta("Banco", Hoje.AddDays(-1));
        var plano = Svc.SalvarPlano(new PlanoConta { Codigo = "8.9." + Random.Shared.Next(100, 999), Nome = "Frete", Natureza = NaturezaConta.Despesa, GrupoDre = GrupoDre.DespesaOperacional }, adm);
        var centro = Svc.SalvarCentro(0, Unico("Delivery"), adm);
        LancamentoDados Lanc(TipoMovimentoFinanceiro tipo, int? planoId) =>
            new() { Tipo = tipo, ContaFinanceiraId = conta.Id, Valor = 9m, Descricao = "frete", PlanoContaId = planoId, CentroCustoId = centro.Id };
        // An outflow needs a chart-of-accounts plan.
        Assert.Contains("plano de contas", Erro(() => Svc.LancarAvulso(Lanc(TipoMovimentoFinanceiro.Saida, null), adm)));
        // An expense plan cannot classify an inflow.
        Assert.Contains("conta de despesa", Erro(() => Svc.LancarAvulso(Lanc(TipoMovimentoFinanceiro.Entrada, plano.Id), adm)));
        // Neutro aceita o débito (estorno da adquirente).
        Svc.LancarAvulso(Lanc(TipoMovimentoFinanceiro.Saida, Svc.ObterPlanosNeutros().RepassePdv), adm);
        // From here on the plan and the centre count as used.
        Svc.LancarAvulso(Lanc(TipoMovimentoFinanceiro.Saida, plano.Id), adm);
        Assert.Contains("diferentes", Erro(() => Svc.Transferir(conta.Id, conta.Id, Hoje, 1m, null, adm)));

        // The gross-revenue DRE group only accepts revenue plans.
        Assert.Contains("só aceita contas de receita", Erro(() => Svc.SalvarPlano(new PlanoConta { Codigo = "8.9.1", Nome = "x", Natureza = NaturezaConta.Despesa, GrupoDre = GrupoDre.ReceitaBruta }, adm)));
        // Changing the nature of a plan already used is refused.
        Assert.Contains("natureza", Erro(() => Svc.SalvarPlano(new PlanoConta { Id = plano.Id, Codigo = plano.Codigo, Nome = "Frete", Natureza = NaturezaConta.Receita, GrupoDre = GrupoDre.NaoOperacional }, adm)));
        Assert.Contains("já foi usada", Erro(() => Svc.ExcluirPlano(plano.Id, adm)));
        Assert.Contains("já foi usado", Erro(() => Svc.ExcluirCentro(centro.Id, adm)));
        // 9.1.01 is a system plan, so it can be neither deleted nor edited.
        var neutro = Plano("9.1.01");
        Assert.Contains("do sistema", Erro(() => Svc.ExcluirPlano(neutro.Id, adm)));
        Assert.Contains("do sistema", Erro(() => Svc.SalvarPlano(new PlanoConta { Id = neutro.Id, Codigo = neutro.Codigo, Nome = neutro.Nome, Natureza = NaturezaConta.Despesa, GrupoDre = GrupoDre.NaoOperacional }, adm)));
        // The account already has movements dated today; moving its initial-balance date to
        // tomorrow would leave them out of the balance, so it is refused.
        Assert.Contains("deixariam de contar", Erro(() => Svc.SalvarConta(new ContaFinanceira { Id = conta.Id, Nome = conta.Nome, DataSaldoInicial = Hoje.AddDays(1), Ativo = true }, adm)));
        // An account with movements is deactivated rather than deleted, and the returned message
        // says so.
        Assert.Contains("inativada", Svc.ExcluirConta(conta.Id, adm));
    }

    [Fact]
    public void Fluxo_poe_o_vencido_na_previsao_de_hoje_e_num_periodo_futuro_o_anterior_no_saldo_projetado()
    {
        var adm = Admin();
        // Window from two days ago to ten days ahead; index 2 is today.
        FluxoCaixa Atual() => Svc.CalcularFluxo(Hoje.AddDays(-2), Hoje.AddDays(10), AgrupamentoFluxo.Diario);
        // A window lying wholly in the future, from day 30 to day 40.
        FluxoCaixa Futuro() => Svc.CalcularFluxo(Hoje.AddDays(30), Hoje.AddDays(40), AgrupamentoFluxo.Diario);
        var (a0, f0) = (Atual(), Futuro());
        Svc.Criar(new NovoTituloDados { Tipo = TipoTitulo.Receber, Descricao = Unico("Atrasado"), ValorTotal = 70m,
            Emissao = Hoje.AddDays(-9), PrimeiroVencimento = Hoje.AddDays(-5) }, adm);
        // A payable of 30 due on day 35, which is index 5 of the future window.
        Svc.Criar(new NovoTituloDados { Tipo = TipoTitulo.Pagar, Descricao = Unico("Boleto"), ValorTotal = 30m, PrimeiroVencimento = Hoje.AddDays(35) }, adm);
        var (a1, f1) = (Atual(), Futuro());

        // The overdue receivable is placed in today's projected inflows and counted among overdue
        // items.
        Assert.Equal(a0.Linhas[2].EntradasPrevistas + 70m, a1.Linhas[2].EntradasPrevistas);
        // The payable falls outside the current window, so its projected outflows do not change.
        Assert.Equal((a0.VencidosReceber + 70m, a0.SaidasPrevistas), (a1.VencidosReceber, a1.SaidasPrevistas));
        // For the future window, the overdue receivable lies before its start, so it is added to
        // the projected opening balance.
        Assert.Equal((f0.PrevistoAntesReceber + 70m, f0.SaldoInicialProjetado + 70m), (f1.PrevistoAntesReceber, f1.SaldoInicialProjetado));
        Assert.Equal(f0.Linhas[5].SaidasPrevistas + 30m, f1.Linhas[5].SaidasPrevistas);
        // The final balance moves by 70 - 30 = 40.
        Assert.Equal(f0.SaldoFinal + 40m, f1.SaldoFinal);
    }
}

public class FinanceiroOfxRegrasTestes : FinanceiroBase
{
    [Fact]
    public void Leitor_ofx_le_windows_1252_tags_fechadas_e_da_identificador_estavel_sem_fitid_ou_repetido()
    {
        var texto = """
            OFXHEADER:100
            CHARSET:1252
            <OFX><BANKTRANLIST>
            <STMTTRN><TRNTYPE>CREDIT</TRNTYPE><DTPOSTED>20240502</DTPOSTED><TRNAMT>200.00</TRNAMT><MEMO>DEPÓSITO EM DINHEIRO</MEMO></STMTTRN>
            <STMTTRN><TRNTYPE>CREDIT</TRNTYPE><DTPOSTED>20240502</DTPOSTED><TRNAMT>200.00</TRNAMT><MEMO>DEPÓSITO EM DINHEIRO</MEMO></STMTTRN>
            <STMTTRN><TRNTYPE>DEBIT</TRNTYPE><DTPOSTED>20240503</DTPOSTED><TRNAMT>-5.00</TRNAMT><FITID>X9</FITID><MEMO>TARIFA</MEMO></STMTTRN>
            <STMTTRN><TRNTYPE>DEBIT</TRNTYPE><DTPOSTED>20240504</DTPOSTED><TRNAMT>-7.00</TRNAMT><FITID>X9</FITID><MEMO>TARIFA</MEMO></STMTTRN>
            </BANKTRANLIST></OFX>
            """;
        // Encoded as single-byte Latin-1, so the accented letter must survive the decoding step
        // for the 1252 charset.
        var bytes = System.Text.Encoding.Latin1.GetBytes(texto);
        var a = LeitorOfx.Ler(LeitorOfx.Decodificar(bytes));
        var b = LeitorOfx.Ler(LeitorOfx.Decodificar(bytes));
        Assert.Equal("DEPÓSITO EM DINHEIRO", a.Transacoes[0].Memo);
        Assert.Equal(new[] { 200m, 200m, -5m, -7m }, a.Transacoes.Select(t => t.Valor));
        // The two identical deposits have no FITID, and the repeated X9 is given to two different
        // transactions, yet every transaction ends with a distinct id.
        Assert.Equal(4, a.Transacoes.Select(t => t.Fitid).Distinct().Count());
        // Reading the same bytes twice yields the same ids, so a later import can recognize them.
        Assert.Equal(a.Transacoes.Select(t => t.Fitid), b.Transacoes.Select(t => t.Fitid));
        // The first use of a repeated FITID keeps it as given.
        Assert.Equal("X9", a.Transacoes[2].Fitid);
        Assert.Throws<RegraNegocioException>(() => LeitorOfx.Ler("isto não é um extrato"));
    }

    [Fact]
    public void Conciliacao_com_plano_de_natureza_trocada_nao_grava_nada_e_o_par_ja_conciliado_e_ignorado()
    {
        var adm = Admin();
        // The account's initial balance counts from day 2 of the month.
        var conta = Conta("Banco", new DateOnly(2024, 5, 2));
        var boleto = Svc.LancarAvulso(new LancamentoDados { Tipo = TipoMovimentoFinanceiro.Saida, ContaFinanceiraId = conta.Id,
            Data = new DateOnly(2024, 5, 3), Valor = 50m, Descricao = "Boleto", PlanoContaId = Plano("4.1.03").Id }, adm);
        var extrato = new ExtratoOfx { Transacoes =
        [
            new("F0", new DateOnly(2024, 5, 1), 10m, "PIX RECEBIDO", null),
            new("F1", new DateOnly(2024, 5, 2), 300m, "DEPOSITO EM DINHEIRO", null),
            new("F2", new DateOnly(2024, 5, 4), -50m, "PAGAMENTO BOLETO", null),
        ] };
        var itens = Svc.PrepararConciliacao(conta.Id, extrato);
        // F1 is new, and F2 matches the 50 bill entered one day earlier.
        Assert.Equal(new[] { SituacaoConciliacao.AnteriorAoSaldoInicial, SituacaoConciliacao.Nova, SituacaoConciliacao.Correspondencia }, itens.Select(i => i.Situacao));
        Assert.Equal(Svc.ObterPlanosNeutros().DepositoCaixa, itens[1].PlanoSugeridoId);

        var despesa = Plano("4.1.01").Id;
        // A credit classified with an expense plan makes the whole confirmation fail. Even the
        // valid match in the same batch is not saved, so the bill stays the only unreconciled
        // line.
        Assert.Throws<RegraNegocioException>(() => Svc.ConfirmarConciliacao(conta.Id,
            [new(itens[2].Transacao, boleto.Id, null), new(itens[1].Transacao, null, despesa)], adm));
        Assert.Single(Svc.Extrato(conta.Id, new DateOnly(2024, 5, 1), new DateOnly(2024, 5, 31)).Linhas, l => !l.Conciliado);

        // Marking the bill reconciled by hand makes the matching pair one to skip.
        Svc.DefinirConciliado(boleto.Id, true, adm);
        var r = Svc.ConfirmarConciliacao(conta.Id, [.. itens.Select(i => new ConfirmacaoOfx(i.Transacao, i.MovimentoId, i.PlanoSugeridoId))], adm);
        // Nothing matched and only F1 created; F0, which predates the saldo, and F2, already
        // reconciled, were skipped.
        Assert.Equal(new ResultadoConciliacao(0, 1, 2), r);
        // 0 - 50 + 300 = 250.
        Assert.Equal(250m, Svc.SaldoEm(conta.Id, new DateOnly(2024, 5, 31)));
    }
}
