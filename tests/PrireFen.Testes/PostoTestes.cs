using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Posto: cadastros, abastecimentos, cobrança no PDV, medições de tanque e o LMC, pelo serviço como a página Posto chama.</summary>
public class PostoTestes
{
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

    private static Abastecimento Abastecer(Bico b, decimal litros) =>
        S.Registrar(new NovoAbastecimento(b.Id, ModoAbastecimento.Litros, litros), Admin);

    private static Bico BicoAtual(int id) => S.ListarBicos(true).Single(x => x.Id == id);

    // J28
    [Fact]
    public void Cadastro_cria_combustivel_pelo_modelo_tanque_e_bico()
    {
        BancoDeTeste.Garantir();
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
    }

    // J28: troca de preço
    [Fact]
    public void Alterar_preco_grava_historico_e_o_proximo_abastecimento_usa_o_preco_novo()
    {
        var (p, _, b) = Pista(preco: 5m);
        S.AlterarPreco(p.Id, 5.499m, Admin);
        var h = Assert.Single(new ProdutoServico().HistoricoPrecos(p.Id));
        Assert.Equal((5m, 5.499m), (h.VendaAnterior, h.VendaNova));
        var a = Abastecer(b, 10m);
        Assert.Equal((5.499m, 54.99m), (a.PrecoLitro, a.Total));
        // Mesmo preço não grava histórico.
        S.AlterarPreco(p.Id, 5.499m, Admin);
        Assert.Single(new ProdutoServico().HistoricoPrecos(p.Id));
    }

    // J25
    [Fact]
    public void Abastecimento_pelo_encerrante_fica_pendente_e_avanca_o_bico()
    {
        var (_, _, b) = Pista(preco: 6m, encerrante: 1000m);
        var a = S.Registrar(new NovoAbastecimento(b.Id, ModoAbastecimento.Encerrante, 1040.250m, Placa: "abc-1d23"), Admin);
        Assert.Equal((StatusAbastecimento.Pendente, 40.25m, 241.50m, 1000m, 1040.25m, "ABC1D23"),
            (a.Status, a.Litros, a.Total, a.EncerranteInicial, a.EncerranteFinal, a.Placa));
        Assert.Equal(1040.25m, BicoAtual(b.Id).EncerranteAtual);
        var info = Assert.Single(S.ListarPendentes(), x => x.Id == a.Id);
        Assert.Equal(BancoDeTeste.Admin.Nome, info.Frentista);
        var card = S.Painel().Bicos.Single(c => c.Bico.Id == b.Id);
        Assert.Equal((1, 241.50m, a.Id), (card.Pendentes, card.PendentesValor, card.Venda?.Id));
    }

    /// <summary>Liga o módulo posto como a página Módulos faz e, no fim, devolve a configuração como estava.</summary>
    private static void ComPosto(Action acao)
    {
        BancoDeTeste.Garantir();
        var cfg = new ConfiguracaoServico();
        var (ativos, segmento) = (cfg.Obter(Modulos.ChaveAtivos), cfg.Obter(Modulos.ChaveSegmento));
        Modulos.Salvar([.. Modulos.Ligados, Modulos.Posto], segmento ?? "", Admin);
        try { acao(); }
        finally
        {
            cfg.Salvar(new Dictionary<string, string?> { [Modulos.ChaveAtivos] = ativos, [Modulos.ChaveSegmento] = segmento });
            Modulos.Recarregar();
        }
    }

    // J25: F5 no PDV traz o pendente e a venda o cobra
    [Fact]
    public void Abastecimento_pendente_e_cobrado_pela_venda_do_pdv() => ComPosto(() =>
    {
        Assert.True(Modulos.Ativo(Modulos.Posto));
        var (p, _, b) = Pista(preco: 5m, estoque: 1000m);
        var a = Abastecer(b, 20m);
        var consulta = new PdvConsultaServico();
        Assert.Contains(consulta.AbastecimentosPendentes(), x => x.Id == a.Id);
        var carrinho = Assert.Single(consulta.ObterAbastecimentos([a.Id]));
        var caixa = new CaixaServico().Abrir("posto-" + Guid.NewGuid().ToString("N")[..8], 0m, Admin);
        try
        {
            var venda = new VendaServico().Finalizar(new VendaRequisicao
            {
                Chave = Guid.NewGuid(), CaixaId = caixa.Id, UsuarioId = Admin,
                Pagamentos = [new PagamentoNovo(FormaPagamento.Dinheiro, carrinho.Total, 150m)],
                AbastecimentoIds = [a.Id], TotalEsperado = carrinho.Total,
            });
            Assert.Equal((100m, 50m), (venda.Total, venda.Troco));
            var cobrado = S.Listar(DateTime.Today, DateTime.Today, bicoId: b.Id).Single();
            Assert.Equal((StatusAbastecimento.Finalizado, venda.Id), (cobrado.Status, cobrado.VendaId));
            Assert.DoesNotContain(S.ListarPendentes(), x => x.Id == a.Id);
            Assert.Empty(consulta.ObterAbastecimentos([a.Id]));
            Assert.Equal(980m, new ProdutoServico().Listar().Single(x => x.Id == p.Id).EstoqueAtual);
        }
        finally { new CaixaServico().Fechar(caixa.Id, 0m, null, Admin); }
    });

    // J25: cancelar e converter em aferição
    [Fact]
    public void Cancelar_volta_o_encerrante_e_converter_vira_afericao()
    {
        var (_, _, b) = Pista(encerrante: 500m);
        var a = Abastecer(b, 10m);
        Assert.True(S.Cancelar(a.Id, "digitado errado", Admin));
        Assert.Equal(500m, BicoAtual(b.Id).EncerranteAtual);
        Assert.DoesNotContain(S.ListarPendentes(), x => x.Id == a.Id);

        var c = Abastecer(b, 5m);
        S.ConverterEmAfericao(c.Id, Admin);
        var lista = S.Listar(DateTime.Today, DateTime.Today, bicoId: b.Id);
        Assert.Equal([StatusAbastecimento.Afericao, StatusAbastecimento.Cancelado], lista.Select(x => x.Status));
        Assert.Equal(505m, BicoAtual(b.Id).EncerranteAtual);
    }

    // J26
    [Fact]
    public void Medicao_do_tanque_define_o_nivel()
    {
        var (_, t, _) = Pista(capacidade: 10000m);
        var m = S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Avulsa, 1500m, " régua ", Admin);
        var n = S.Niveis().Single(x => x.Tanque.Id == t.Id);
        Assert.Equal((1500m, 15m, true, false), (n.Volume, n.Percentual, n.Baixo, n.SemLeitura));
        Assert.Contains(S.ListarMedicoes(Hoje, Hoje), x => x.Id == m.Id && x.Observacao == "régua");
        S.ExcluirMedicao(m.Id, Admin);
        Assert.True(S.Niveis().Single(x => x.Tanque.Id == t.Id).SemLeitura);
    }

    /// <summary>Um dia do LMC: abertura 8000, 100 L vendidos, 20 L de aferição e fechamento medido.</summary>
    private static (Produto P, Tanque T) DiaDeLmc(decimal fechamento)
    {
        var (p, t, b) = Pista(capacidade: 10000m);
        S.RegistrarMedicao(t.Id, Hoje, MomentoMedicao.Abertura, 8000m, null, Admin);
        Abastecer(b, 100m);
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
        Assert.Equal((8000m, 0m, 100m, 20m, 7900m, 7899m, -1m, true),
            (pag.EstoqueAbertura, pag.VolumeRecebido, pag.VolumeVendido, pag.Afericoes, pag.EstoqueEscritural,
             pag.EstoqueFechamento, pag.PerdasSobras, pag.Fechado));
        Assert.Equal(1L, BancoDeTeste.Escalar($"SELECT count(*) FROM lmc_fechamentos WHERE produto_id = {p.Id} AND fechado"));
        Assert.Throws<RegraNegocioException>(() => S.FecharLmc(p.Id, Hoje, null, Admin));

        S.ReabrirLmc(p.Id, Hoje, "conferir", Admin);
        Assert.False(S.Lmc(p.Id, Hoje).Fechado);
        Assert.True(S.FecharLmc(p.Id, Hoje, null, Admin).Fechado);
    }

    // J27: PDF e CSV do livro
    [Fact]
    public void Lmc_gera_o_pdf_e_o_csv_do_periodo()
    {
        var (p, _) = DiaDeLmc(fechamento: 7880m);
        var pasta = Directory.CreateTempSubdirectory("lmc").FullName;
        var pdf = Path.Combine(pasta, "lmc.pdf");
        PostoLmcPdf.Salvar([S.Lmc(p.Id, Hoje)], pdf, "Loja dos Testes", "", "Administrador");
        Assert.Equal("%PDF", File.ReadAllText(pdf)[..4]);

        var csv = Path.Combine(pasta, "lmc.csv");
        PrireFen.Dados.Relatorios.ExportadorCsv.Salvar(PostoServico.RelatorioLmc(S.LmcPeriodo(Hoje, Hoje), "hoje"), csv);
        Assert.Contains(p.Nome, File.ReadAllText(csv));
    }
}
