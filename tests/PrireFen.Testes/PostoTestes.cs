/*
 * Tests for the fuel station service, calling it the way the station page does. They cover fuels,
 * tanks and nozzles, fuel dispensings read by litres, amount or meter reading, charging them
 * through the till sale, tank measurements and levels, and the daily fuel log with closing,
 * reopening and tolerance. Pista builds a fresh fuel, tank and nozzle for each test, since tank
 * and nozzle numbers are unique across the whole database. DiaDeLmc adds a fixed day of readings,
 * sales and a meter-check fill on top of that, and several log tests rely on its figures. Tills
 * are opened and closed around charges by ComCaixa.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Posto: cadastros, abastecimentos, cobrança no PDV, medições de tanque e o LMC, pelo serviço como a página Posto chama.</summary>
public class PostoTestes
{
    /// <summary>
    /// One service instance shared by all tests; every call acts as the seeded admin unless a test
    /// passes another user.
    /// </summary>
    private static readonly PostoServico S = new();
    private static int Admin => BancoDeTeste.Admin.Id;
    private static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Today);

    // Próximo número livre de tanque ou bico (os números são únicos no banco todo).
    private static int Proximo(string tabela) =>
        Convert.ToInt32(BancoDeTeste.Escalar($"SELECT COALESCE(MAX(numero), 0) + 1 FROM {tabela}"));

    /// <summary>Um combustível de nome único com tanque e bico, como a aba Cadastros grava.</summary>
    private static (Produto P, Tanque T, Bico B) Pista(decimal preco = 5m, decimal encerrante = 1000m,
        decimal capacidade = 10000m, decimal estoque = 5000m)
    {
        // Makes sure the test database exists before products are saved.
        BancoDeTeste.Garantir();
        var p = new ProdutoServico().Salvar(new Produto
        {
            Codigo = "P" + Guid.NewGuid().ToString("N")[..10], Nome = "COMB " + Guid.NewGuid().ToString("N")[..8],
            Unidade = "L", PrecoVenda = preco, Ativo = true
        }, estoque, Admin);
        var t = S.SalvarTanque(new Tanque { Numero = Proximo("tanques"), ProdutoId = p.Id, Capacidade = capacidade }, Admin);
        var b = S.SalvarBico(new Bico { Numero = Proximo("bicos"), TanqueId = t.Id, EncerranteAtual = encerrante }, Admin);
        return (p, t, b);
    }

    /// <summary>
    /// Litres mode: the amount is the litre count, priced at the fuel's current price.
    /// </summary>
    private static Abastecimento Abastecer(Bico b, decimal litros) =>
        S.Registrar(new NovoAbastecimento(b.Id, ModoAbastecimento.Litros, litros), Admin);

    /// <summary>
    /// Includes inactive nozzles, so reads still work after a status change.
    /// </summary>
    private static Bico BicoAtual(int id) => S.ListarBicos(true).Single(x => x.Id == id);

    /// <summary>A venda do PDV que cobra os abastecimentos, em dinheiro.</summary>
    private static Venda Cobrar(int caixaId, params Abastecimento[] abs)
    {
        var total = abs.Sum(a => a.Total);
        return new VendaServico().Finalizar(new VendaRequisicao
        {
            Chave = Guid.NewGuid(), CaixaId = caixaId, UsuarioId = Admin,
            Pagamentos = [new PagamentoNovo(FormaPagamento.Dinheiro, total)], AbastecimentoIds = [.. abs.Select(a => a.Id)], TotalEsperado = total,
        });
    }

    /// <summary>Um caixa aberto num terminal só do teste, fechado no fim.</summary>
    private static void ComCaixa(Action<int> acao)
    {
        var caixa = new CaixaServico().Abrir("posto-" + Guid.NewGuid().ToString("N")[..8], 0m, Admin);
        // The till is closed in finally, so a failing assertion still leaves it closed.
        try { acao(caixa.Id); }
        finally { new CaixaServico().Fechar(caixa.Id, 0m, null, Admin); }
    }

    // J28
    [Fact]
    public void Cadastro_cria_combustivel_pelo_modelo_tanque_e_bico()
    {
        BancoDeTeste.Garantir();
        // The "etanol" model sets the name, unit and ANP code; creating the same model again is
        // refused.
        var p = S.CriarCombustivel("etanol", 4.299m, Admin, estoqueInicial: 3000m);
        Assert.Equal(("ETANOL HIDRATADO", "L", "810101001", 4.299m), (p.Nome, p.Unidade, p.CodigoAnp, p.PrecoVenda));
        Assert.Contains(S.ListarCombustiveis(), c => c.Id == p.Id && c.EstoqueAtual == 3000m);
        // O mesmo modelo de novo é recusado.
        Assert.Throws<RegraNegocioException>(() => S.CriarCombustivel("etanol", 4.299m, Admin));

        var t = S.SalvarTanque(new Tanque { Numero = Proximo("tanques"), ProdutoId = p.Id, Capacidade = 15000m }, Admin);
        var b = S.SalvarBico(new Bico { Numero = Proximo("bicos"), Bomba = 1, TanqueId = t.Id, EncerranteAtual = 123456.789m }, Admin);
        var lido = BicoAtual(b.Id);
        Assert.Equal((t.Id, p.Id, 123456.789m), (lido.TanqueId, lido.Tanque!.ProdutoId, lido.EncerranteAtual));
        Assert.Contains(S.Painel().Bicos, c => c.Bico.Id == b.Id && c.Combustivel == "ETANOL HIDRATADO" && c.Preco == 4.299m);
        // O estoque inicial enche o tanque sem medição, mas não é volume recebido no LMC.
        Assert.Equal(3000m, S.Niveis().Single(n => n.Tanque.Id == t.Id).Volume);
        Assert.Equal(0m, S.Lmc(p.Id, Hoje).VolumeRecebido);
    }

    // J28: troca de preço
    [Fact]
    public void Alterar_preco_grava_historico_e_o_proximo_abastecimento_usa_o_preco_novo()
    {
        var (p, _, b) = Pista(preco: 5m);
        S.AlterarPreco(p.Id, 5.499m, Admin);
        // The price change from 5 to 5.499 writes one history entry, and 10 L at the new price
        // costs 54.99.
        var h = Assert.Single(new ProdutoServico().HistoricoPrecos(p.Id));
        Assert.Equal((5m, 5.499m), (h.VendaAnterior, h.VendaNova));
        var a = Abastecer(b, 10m);
        Assert.Equal((5.499m, 54.99m), (a.PrecoLitro, a.Total));
        // Mesmo preço não grava histórico.
        S.AlterarPreco(p.Id, 5.499m, Admin);
        // Saving the same price again adds no history entry.
        Assert.Single(new ProdutoServico().HistoricoPrecos(p.Id));
    }

    // J25
    [Fact]
    public void Abastecimento_pelo_encerrante_fica_pendente_e_avanca_o_bico()
    {
        var (_, _, b) = Pista(preco: 6m, encerrante: 1000m);
        // Meter-reading mode: reading 1040.250 on a nozzle at 1000 gives 40.25 L, and 40.25 × 6 =
        // 241.50. The plate is upper-cased and the hyphen removed.
        var a = S.Registrar(new NovoAbastecimento(b.Id, ModoAbastecimento.Encerrante, 1040.250m, Placa: "abc-1d23"), Admin);
        Assert.Equal((StatusAbastecimento.Pendente, 40.25m, 241.50m, 1000m, 1040.25m, "ABC1D23"),
            (a.Status, a.Litros, a.Total, a.EncerranteInicial, a.EncerranteFinal, a.Placa));
        // Registering moves the nozzle's meter to the final reading.
        Assert.Equal(1040.25m, BicoAtual(b.Id).EncerranteAtual);
        var info = Assert.Single(S.ListarPendentes(), x => x.Id == a.Id);
        Assert.Equal(BancoDeTeste.Admin.Nome, info.Frentista);
        var card = S.Painel().Bicos.Single(c => c.Bico.Id == b.Id);
        // The panel card counts the pending fill, its value and the latest fill.
        Assert.Equal((1, 241.50m, a.Id), (card.Pendentes, card.PendentesValor, card.Venda?.Id));
    }

    // J25: F5 no PDV traz o pendente e a venda o cobra
    [Fact]
    public void Abastecimento_pendente_e_cobrado_pela_venda_do_pdv()
    {
        var (p, _, b) = Pista(preco: 5m, estoque: 1000m);
        var a = Abastecer(b, 20m);
        var consulta = new PdvConsultaServico();
        Assert.Contains(consulta.AbastecimentosPendentes(), x => x.Id == a.Id);
        var carrinho = Assert.Single(consulta.ObterAbastecimentos([a.Id]));
        ComCaixa(caixa =>
        {
            var venda = new VendaServico().Finalizar(new VendaRequisicao
            {
                Chave = Guid.NewGuid(), CaixaId = caixa, UsuarioId = Admin,
                Pagamentos = [new PagamentoNovo(FormaPagamento.Dinheiro, carrinho.Total, 150m)],
                AbastecimentoIds = [a.Id], TotalEsperado = carrinho.Total,
            });
            // 20 L × 5 = 100; paying 150 in cash gives 50 change.
            Assert.Equal((100m, 50m), (venda.Total, venda.Troco));
            var cobrado = S.Listar(DateTime.Today, DateTime.Today, bicoId: b.Id).Single();
            Assert.Equal((StatusAbastecimento.Finalizado, venda.Id), (cobrado.Status, cobrado.VendaId));
            Assert.DoesNotContain(S.ListarPendentes(), x => x.Id == a.Id);
            Assert.Empty(consulta.ObterAbastecimentos([a.Id]));
            // Charging takes the 20 L out of stock: 1000 − 20 = 980.
            Assert.Equal(980m, new ProdutoServico().Obter(p.Id)!.EstoqueAtual);
        });
    }

    // J25: cancelar e converter em aferição
    [Fact]
    public void Cancelar_volta_o_encerrante_e_converter_vira_afericao()
    {
        // O frentista age com o supervisor que autorizou, como a página Posto manda.
        var (_, _, b) = Pista(encerrante: 500m);
        var frentista = UsuariosTestes.Novo(PerfilUsuario.Operador).Id;
        var a = Abastecer(b, 10m);
        // Cancelling the latest fill returns true and winds the meter back from 510 to 500.
        Assert.True(S.Cancelar(a.Id, "digitado errado", frentista, Admin));
        Assert.Equal(500m, BicoAtual(b.Id).EncerranteAtual);
        Assert.DoesNotContain(S.ListarPendentes(), x => x.Id == a.Id);

        var c = Abastecer(b, 5m);
        // An operator alone can't turn a fill into a meter check; with the admin approving, it
        // goes through.
        Assert.Throws<RegraNegocioException>(() => S.ConverterEmAfericao(c.Id, frentista));
        S.ConverterEmAfericao(c.Id, frentista, Admin);
        var lista = S.Listar(DateTime.Today, DateTime.Today, bicoId: b.Id);
        // Listed newest first. The meter stays at 505 because the meter-check fill still passed
        // fuel, and neither cancelled fills nor meter checks count toward today's litres.
        Assert.Equal([StatusAbastecimento.Afericao, StatusAbastecimento.Cancelado], lista.Select(x => x.Status));
        Assert.Equal(505m, BicoAtual(b.Id).EncerranteAtual);
        Assert.Equal(0m, S.Painel().Bicos.Single(x => x.Bico.Id == b.Id).LitrosHoje);
    }

    // J26
    [Fact]
    public void Medicao_do_tanque_define_o_nivel()
    {
        var (_, t, _) = Pista(capacidade: 10000m);
        var m = S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Avulsa, 1500m, " régua ", Admin);
        var n = S.Niveis().Single(x => x.Tanque.Id == t.Id);
        // 1500 of 10000 is 15%, which counts as low; the note is trimmed.
        Assert.Equal((1500m, 15m, true, false), (n.Volume, n.Percentual, n.Baixo, n.SemLeitura));
        Assert.Contains(S.ListarMedicoes(Hoje, Hoje), x => x.Id == m.Id && x.Observacao == "régua");
        S.ExcluirMedicao(m.Id, Admin);
        // Deleting the only measurement leaves the tank with no reading.
        Assert.True(S.Niveis().Single(x => x.Tanque.Id == t.Id).SemLeitura);
    }

    /// <summary>Um dia do LMC: abertura 8000, 100 L vendidos, 20 L de aferição e fechamento medido.</summary>
    private static (Produto P, Tanque T) DiaDeLmc(decimal fechamento)
    {
        // Opening 8000, 100 L sold and a 20 L fill turned into a meter check, closed with the
        // given measurement.
        var (p, t, b) = Pista(capacidade: 10000m);
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Abertura, 8000m, null, Admin);
        Abastecer(b, 100m);
        // The admin converts alone, with no second approver.
        S.ConverterEmAfericao(Abastecer(b, 20m).Id, Admin);
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Fechamento, fechamento, null, Admin);
        return (p, t);
    }

    // J27
    [Fact]
    public void Fechar_o_lmc_calcula_o_livro_e_recusa_o_segundo_fechamento_ate_reabrir()
    {
        var (p, _) = DiaDeLmc(fechamento: 7899m);
        var pag = S.FecharLmc(p.Id, Hoje, "ok", Admin);
        // Book stock counts only sales: 8000 + 0 − 100 = 7900, so the 20 L meter check isn't taken
        // off. Measured 7899 gives −1, which is outside the default tolerance.
        Assert.Equal((8000m, 0m, 100m, 20m, 7900m, 7899m, -1m, true, true),
            (pag.EstoqueAbertura, pag.VolumeRecebido, pag.VolumeVendido, pag.Afericoes, pag.EstoqueEscritural,
             pag.EstoqueFechamento, pag.PerdasSobras, pag.ForaTolerancia, pag.Fechado));
        // A closed page can't be closed again until it is reopened.
        Assert.Throws<RegraNegocioException>(() => S.FecharLmc(p.Id, Hoje, null, Admin));

        S.ReabrirLmc(p.Id, Hoje, "conferir", Admin);
        Assert.False(S.Lmc(p.Id, Hoje).Fechado);
        Assert.True(S.FecharLmc(p.Id, Hoje, null, Admin).Fechado);
    }

    // J27: PDF e CSV do livro
    [Fact]
    public void Lmc_gera_o_pdf_e_o_csv_do_periodo()
    {
        var (p, _) = DiaDeLmc(fechamento: 8880m);
        // A 1000 L invoice entry is added to the same day before the page is closed and printed.
        new EstoqueServico().Movimentar(p.Id, TipoMovimento.Entrada, 1000m, 4m, "NF 9", null, Admin);
        var pasta = Directory.CreateTempSubdirectory("lmc").FullName;
        var pdf = Path.Combine(pasta, "lmc.pdf");
        PostoLmcPdf.Salvar([S.FecharLmc(p.Id, Hoje, "conferido", Admin)], pdf, "Loja dos Testes", "", "Administrador");
        // The file starts with the PDF signature.
        Assert.Equal("%PDF", File.ReadAllText(pdf)[..4]);

        var csv = Path.Combine(pasta, "lmc.csv");
        PrireFen.Dados.Relatorios.ExportadorCsv.Salvar(PostoServico.RelatorioLmc(S.LmcPeriodo(Hoje, Hoje), "hoje"), csv);
        Assert.Contains(p.Nome, File.ReadAllText(csv));
        // A range starting 93 days back is refused.
        Assert.Throws<RegraNegocioException>(() => S.LmcPeriodo(Hoje.AddDays(-93), Hoje));
    }

    // ---------- Regras ----------

    [Fact]
    public void Calculo_pelo_valor_acha_os_litros_que_dao_o_mesmo_total_e_o_encerrante_nao_volta()
    {
        // 50 / 5.79 = 8.6356, kept as 8.636 L, and 8.636 × 5.79 rounds back to 50.00. The meter
        // goes 100 → 108.636.
        var c = PostoServico.Calcular(ModoAbastecimento.Valor, 50m, 5.79m, 100m);
        Assert.Equal((8.636m, 50.00m, 108.636m), (c.Litros, c.Total, c.EncerranteFinal));
        // In meter-reading mode a reading at or below the current meter is refused, and a zero
        // price is refused as well.
        Assert.Throws<RegraNegocioException>(() => PostoServico.Calcular(ModoAbastecimento.Encerrante, 99.999m, 5m, 100m));
        Assert.Throws<RegraNegocioException>(() => PostoServico.Calcular(ModoAbastecimento.Encerrante, 100m, 5m, 100m));
        Assert.Throws<RegraNegocioException>(() => PostoServico.Calcular(ModoAbastecimento.Litros, 10m, 0m, 0m));
    }

    [Fact]
    public void Registro_recusa_placa_invalida_litros_acima_do_tanque_e_afericao_sem_supervisor()
    {
        var (_, _, b) = Pista(capacidade: 50m, encerrante: 10m);
        // The plate is refused, and so is 50.001 L in a 50 L tank.
        Assert.Throws<RegraNegocioException>(() => S.Registrar(new NovoAbastecimento(b.Id, ModoAbastecimento.Litros, 10m, Placa: "AB1234"), Admin));
        Assert.Throws<RegraNegocioException>(() => Abastecer(b, 50.001m));
        var frentista = UsuariosTestes.Novo(PerfilUsuario.Operador);
        var afericao = new NovoAbastecimento(b.Id, ModoAbastecimento.Litros, 5m, Afericao: true);
        // A meter check by an operator without approval is refused and leaves the meter at 10.
        Assert.Throws<RegraNegocioException>(() => S.Registrar(afericao, frentista.Id));
        Assert.Equal(10m, BicoAtual(b.Id).EncerranteAtual);
        // Com o supervisor que autorizou, a aferição entra e não fica pendente de cobrança.
        var a = S.Registrar(afericao, frentista.Id, autorizadoPorId: Admin);
        // With approval, the fill counts as a meter check but stays tied to the operator as
        // attendant.
        Assert.Equal((StatusAbastecimento.Afericao, a.FrentistaId), (a.Status, (int?)frentista.Id));
        Assert.DoesNotContain(S.ListarPendentes(), x => x.Id == a.Id);
    }

    [Fact]
    public void Cancelar_com_abastecimento_posterior_mantem_o_encerrante_e_nao_cancela_duas_vezes()
    {
        var (_, _, b) = Pista(encerrante: 0m);
        var a1 = Abastecer(b, 10m);
        Abastecer(b, 5m);
        // An operator needs approval to cancel. For the admin, cancelling returns false because a
        // later fill exists, so the meter stays at 15.
        Assert.Throws<RegraNegocioException>(() => S.Cancelar(a1.Id, "erro", UsuariosTestes.Novo(PerfilUsuario.Operador).Id));
        Assert.False(S.Cancelar(a1.Id, "erro", Admin));
        Assert.Equal(15m, BicoAtual(b.Id).EncerranteAtual);
        // An already cancelled fill can't be cancelled again or turned into a meter check.
        Assert.Throws<RegraNegocioException>(() => S.Cancelar(a1.Id, "erro", Admin));
        Assert.Throws<RegraNegocioException>(() => S.ConverterEmAfericao(a1.Id, Admin));
    }

    [Fact]
    public void Abastecimento_cobrado_nao_se_cancela_nem_se_cobra_de_novo_e_volta_a_pendente_com_a_venda_cancelada()
    {
        var (_, _, b) = Pista(estoque: 1000m);
        var a = Abastecer(b, 10m);
        ComCaixa(caixa =>
        {
            var venda = Cobrar(caixa, a);
            // Once charged, the fill can't be cancelled, charged again or loaded for charging.
            Assert.Throws<RegraNegocioException>(() => S.Cancelar(a.Id, "erro", Admin));
            Assert.Throws<RegraNegocioException>(() => Cobrar(caixa, a));
            Assert.Throws<RegraNegocioException>(() => S.ParaCobranca([a.Id]));
            new VendaServico().Cancelar(venda.Id, "cliente desistiu", Admin);
            // Cancelling the sale puts the fill back to pending and clears its sale link.
            Assert.Contains(S.ListarPendentes(), x => x.Id == a.Id && x.VendaId == null);
        });
    }

    [Fact]
    public void Cobrar_do_bico_marca_vendido_sem_mexer_no_encerrante()
    {
        var (_, _, b) = Pista(encerrante: 0m);
        var a = Abastecer(b, 10m);
        // Conferir closes the fill as sold without a sale, leaves the meter at 10, and refuses a
        // second call.
        S.Conferir(a.Id);
        Assert.Equal(StatusAbastecimento.Finalizado, S.Listar(DateTime.Today, DateTime.Today, bicoId: b.Id).Single().Status);
        Assert.Equal(10m, BicoAtual(b.Id).EncerranteAtual);
        Assert.Throws<RegraNegocioException>(() => S.Conferir(a.Id));
    }

    [Fact]
    public void Nivel_desconta_o_abastecido_depois_da_medicao_e_soma_a_entrada_de_nota()
    {
        var (p, t, b) = Pista(capacidade: 10000m);
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Avulsa, 5000m, null, Admin);
        Abastecer(b, 100m);
        new EstoqueServico().Movimentar(p.Id, TipoMovimento.Entrada, 3000m, 4m, "NF 1", null, Admin);
        var n = S.Niveis().Single(x => x.Tanque.Id == t.Id);
        // Estimated level: measured 5000 − 100 dispensed later + 3000 invoice entry = 7900.
        Assert.Equal((7900m, true), (n.Volume, n.Estimado));
        // A measurement above capacity, or dated tomorrow, is refused.
        Assert.Throws<RegraNegocioException>(() => S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Avulsa, 10000.001m, null, Admin));
        Assert.Throws<RegraNegocioException>(() => S.RegistrarMedicao(t.Id, Hoje.AddDays(1), MomentoMedicao.Avulsa, 1m, null, Admin));
    }

    [Fact]
    public void Medicao_de_abertura_repetida_substitui_a_do_dia()
    {
        var (_, t, _) = Pista();
        var m1 = S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Abertura, 4000m, null, Admin);
        var m2 = S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Abertura, 4100m, null, Admin);
        // A second opening measurement on the same day updates the first record.
        Assert.Equal(m1.Id, m2.Id);
        Assert.Equal(4100m, Assert.Single(S.ListarMedicoes(Hoje, Hoje), m => m.TanqueId == t.Id).Volume);
    }

    [Fact]
    public void Lmc_conta_a_nota_como_recebido_e_nao_o_estoque_inicial_nem_a_venda()
    {
        var (p, t, b) = Pista(estoque: 2000m);
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Abertura, 2000m, null, Admin);
        new EstoqueServico().Movimentar(p.Id, TipoMovimento.Entrada, 500m, 4m, "NF 7", null, Admin);
        var a = Abastecer(b, 30m);
        ComCaixa(caixa => Cobrar(caixa, a));
        var pag = S.Lmc(p.Id, Hoje);
        // 2000 opening + 500 from the invoice − 30 sold = 2470; the opening stock and the sale
        // don't count as received.
        Assert.Equal((2000m, 500m, 30m, 2470m), (pag.EstoqueAbertura, pag.VolumeRecebido, pag.VolumeVendido, pag.EstoqueEscritural));
        Assert.Equal("NF 7", Assert.Single(pag.Entradas).Documento);
        // With no closing measurement the page can't be closed.
        Assert.False(pag.PodeFechar);
        Assert.Throws<RegraNegocioException>(() => S.FecharLmc(p.Id, Hoje, null, Admin));
    }

    [Fact]
    public void Pagina_fechada_trava_abastecimento_medicao_cancelamento_e_entrada_ate_reabrir()
    {
        var (p, t) = DiaDeLmc(fechamento: 7880m);
        var b = S.ListarBicos().Single(x => x.TanqueId == t.Id);
        var pendente = Abastecer(b, 1m);
        // A new closing measurement is registered after the extra 1 L fill before the page is
        // closed.
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Fechamento, 7879m, null, Admin);
        S.FecharLmc(p.Id, Hoje, null, Admin);
        // On a closed page, fills, measurements, cancellations and stock entries are all refused.
        Assert.Throws<RegraNegocioException>(() => Abastecer(b, 1m));
        Assert.Throws<RegraNegocioException>(() => S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Avulsa, 1m, null, Admin));
        Assert.Throws<RegraNegocioException>(() => S.Cancelar(pendente.Id, "erro", Admin));
        Assert.Throws<RegraNegocioException>(() => new EstoqueServico().Movimentar(p.Id, TipoMovimento.Entrada, 10m, null, "NF", null, Admin));
        var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        // Only the admin reopens; an operator who can authorize is refused, a second reopen is
        // refused, and a Caixa can't close.
        Assert.Throws<RegraNegocioException>(() => S.ReabrirLmc(p.Id, Hoje, "x", UsuariosTestes.Novo(PerfilUsuario.Operador, podeAutorizar: true).Id));
        S.ReabrirLmc(p.Id, Hoje, "corrigir", Admin);
        Assert.Throws<RegraNegocioException>(() => S.ReabrirLmc(p.Id, Hoje, "de novo", Admin));
        Assert.Throws<RegraNegocioException>(() => S.FecharLmc(p.Id, Hoje, null, caixa.Id));
        // After reopening, the extra fill is the latest one, so cancelling it rewinds the meter
        // and returns true.
        Assert.True(S.Cancelar(pendente.Id, "erro", Admin));
    }

    [Fact]
    public void Abertura_sem_medicao_vem_da_pagina_fechada_da_vespera()
    {
        var (p, t, _) = Pista();
        var ontem = Hoje.AddDays(-1);
        S.RegistrarMedicao(t.Id, ontem, MomentoMedicao.Abertura, 6000m, null, Admin);
        S.RegistrarMedicao(t.Id, ontem, MomentoMedicao.Fechamento, 5990m, null, Admin);
        var vespera = S.FecharLmc(p.Id, ontem, null, Admin);
        // Yesterday has no sales: book stock equals the opening 6000, so 5990 measured is −10.
        Assert.Equal((6000m, -10m), (vespera.EstoqueEscritural, vespera.PerdasSobras));
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Fechamento, 5990m, null, Admin);
        var pag = S.Lmc(p.Id, Hoje);
        // Today has no opening measurement, so it takes yesterday's closed 5990; with closing 5990
        // the difference is 0 and the page can close.
        Assert.Equal((5990m, true, 0m, true), (pag.EstoqueAbertura, pag.AberturaCompleta, pag.PerdasSobras, pag.PodeFechar));
    }

    [Fact]
    public void Tolerancia_do_lmc_e_so_do_administrador_e_marca_a_pagina_fora_dela()
    {
        // The percentage is the difference over the second argument: −1 / 500 × 100 = −0.2.
        Assert.Equal(-0.2m, PostoServico.PercentualLmc(-1m, 500m));
        // At 0.6, −3 on 500 (−0.6%) is inside and −4 (−0.8%) is outside. A difference on a zero
        // base is always outside.
        Assert.False(PostoServico.ForaDaTolerancia(-3m, 500m, 0m, 0.6m));
        Assert.True(PostoServico.ForaDaTolerancia(-4m, 500m, 0m, 0.6m));
        Assert.True(PostoServico.ForaDaTolerancia(1m, 0m, 0m, 0.6m));
        // The saved value is read first and put back in finally, so the changed tolerance doesn't
        // leak into other tests.
        var antes = new ConfiguracaoServico().Obter(PostoServico.ChaveTolerancia);
        try
        {
            Assert.Throws<RegraNegocioException>(() => S.SalvarTolerancia(1m, UsuariosTestes.Novo(PerfilUsuario.Operador).Id));
            // Only the admin may set the tolerance, and 10.5 is refused; at 1.5, DiaDeLmc's −1 L
            // is inside.
            Assert.Throws<RegraNegocioException>(() => S.SalvarTolerancia(10.5m, Admin));
            S.SalvarTolerancia(1.5m, Admin);
            Assert.Equal(1.5m, S.Tolerancia());
            var (p, _) = DiaDeLmc(fechamento: 7899m);
            Assert.False(S.Lmc(p.Id, Hoje).ForaTolerancia);
        }
        finally { new ConfiguracaoServico().Salvar(new Dictionary<string, string?> { [PostoServico.ChaveTolerancia] = antes }); }
    }

    [Fact]
    public void Cadastro_recusa_numero_repetido_produto_fora_de_litro_e_troca_com_historico()
    {
        var (p, t, b) = Pista();
        // Repeated tank or nozzle numbers are refused, and a tank needs a product sold in litres.
        Assert.Throws<RegraNegocioException>(() => S.SalvarTanque(new Tanque { Numero = t.Numero, ProdutoId = p.Id, Capacidade = 1m }, Admin));
        Assert.Throws<RegraNegocioException>(() => S.SalvarBico(new Bico { Numero = b.Numero, TanqueId = t.Id }, Admin));
        var un = new ProdutoServico().Salvar(new Produto { Codigo = "U" + Guid.NewGuid().ToString("N")[..10], Nome = "OLEO " + Guid.NewGuid().ToString("N")[..8], Unidade = "UN", PrecoVenda = 1m }, 0, Admin);
        Assert.Throws<RegraNegocioException>(() => S.SalvarTanque(new Tanque { Numero = Proximo("tanques"), ProdutoId = un.Id, Capacidade = 1m }, Admin));
        // Tanque com bico ativo não se inativa; bico com abastecimento não se exclui nem troca de tanque.
        Assert.Throws<RegraNegocioException>(() => S.SalvarTanque(new Tanque { Id = t.Id, Numero = t.Numero, ProdutoId = p.Id, Capacidade = t.Capacidade, Ativo = false }, Admin));
        Abastecer(b, 1m);
        Assert.Throws<RegraNegocioException>(() => S.ExcluirBico(b.Id, Admin));
        Assert.Throws<RegraNegocioException>(() => S.ExcluirTanque(t.Id, Admin));
        var (_, t2, _) = Pista();
        // Once used, the nozzle can't be deleted, its tank can't be deleted, and the nozzle can't
        // move to another tank.
        Assert.Throws<RegraNegocioException>(() => S.SalvarBico(new Bico { Id = b.Id, Numero = b.Numero, TanqueId = t2.Id }, Admin));
        // Only the admin can adjust the meter, and the test sets it to 5, below its current
        // reading.
        Assert.Throws<RegraNegocioException>(() => S.AjustarEncerrante(b.Id, 5m, "troca", UsuariosTestes.Novo(PerfilUsuario.Operador).Id));
        S.AjustarEncerrante(b.Id, 5m, "troca do totalizador", Admin);
        Assert.Equal(5m, BicoAtual(b.Id).EncerranteAtual);
        // Sem abastecimento nem medição, bico e tanque se excluem.
        var (_, t3, b3) = Pista();
        // A nozzle with no fills and a tank with no measurements can be deleted.
        S.ExcluirBico(b3.Id, Admin);
        S.ExcluirTanque(t3.Id, Admin);
        Assert.DoesNotContain(S.ListarTanques(true), x => x.Id == t3.Id);
    }
}
