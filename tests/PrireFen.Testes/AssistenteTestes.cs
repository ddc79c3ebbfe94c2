using System.Text.Json;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class AssistenteTestes
{
    static readonly string Hoje = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>A ferramenta como o motor do assistente a chama: nome, argumentos em JSON e o contexto de hoje.</summary>
    static JsonElement Ferramenta(string nome, string argumentos = "{}") =>
        JsonDocument.Parse(AssistenteFerramentas.Executar(nome, argumentos, ContextoFerramenta.Agora(podeVerCustos: true))).RootElement;

    static decimal Num(JsonElement e, params string[] caminho) => caminho.Aggregate(e, (x, p) => x.GetProperty(p)).GetDecimal();

    [Fact]
    public void Ferramentas_de_vendas_e_produtos_trazem_o_que_foi_vendido()
    {
        BancoDeTeste.Garantir();
        var periodo = $$"""{"de":"{{Hoje}}","ate":"{{Hoje}}"}""";
        var (v0, m0, b0) = (Ferramenta("vendas_resumo", periodo), Ferramenta("margem_produtos", periodo), Ferramenta("estoque_baixo"));
        var p = LojaDeTeste.Produto("Prego", 0.10m, 0.04m, 2000, minimo: 5000);
        var caixa = LojaDeTeste.AbrirCaixa();
        LojaDeTeste.Vender(caixa, p, 600);
        LojaDeTeste.Vender(caixa, p, 400, FormaPagamento.Pix);
        LojaDeTeste.FecharCaixa(caixa);
        var (v1, m1, b1) = (Ferramenta("vendas_resumo", periodo), Ferramenta("margem_produtos", periodo), Ferramenta("estoque_baixo"));

        Assert.Equal(100m, Num(v1, "kpis", "faturamento") - Num(v0, "kpis", "faturamento"));
        Assert.Equal(2m, Num(v1, "kpis", "vendas") - Num(v0, "kpis", "vendas"));
        Assert.Equal(60m, Num(m1, "lucro_bruto") - Num(m0, "lucro_bruto"));
        Assert.Equal(1m, Num(b1, "total_produtos") - Num(b0, "total_produtos"));

        var ranking = Ferramenta("produtos_mais_vendidos", $$"""{"de":"{{Hoje}}","ate":"{{Hoje}}","por":"quantidade","limite":50}""");
        var linha = ranking.GetProperty("ranking").EnumerateArray().Single(x => x.GetProperty("codigo").GetString() == p.Codigo);
        Assert.Equal((1000m, 100m, 2m), (Num(linha, "quantidade"), Num(linha, "faturamento"), Num(linha, "linhas_de_venda")));
    }

    [Fact]
    public void Ferramentas_de_financeiro_e_pedidos_trazem_o_que_foi_lancado()
    {
        BancoDeTeste.Garantir();
        decimal APagar(JsonElement r) => r.GetProperty("contasNoPeriodo").EnumerateArray()
            .Where(x => x.GetProperty("tipo").GetString() == "A pagar").Sum(x => Num(x, "saldo"));
        var (f0, p0) = (Ferramenta("financeiro_resumo"), Ferramenta("pedidos_abertos"));
        new FinanceiroServico().Criar(new NovoTituloDados { Tipo = TipoTitulo.Pagar, Descricao = "Luz teste", PessoaNome = "Companhia", ValorTotal = 300m, Parcelas = 3, IntervaloDias = 30, PrimeiroVencimento = DateOnly.FromDateTime(DateTime.Today).AddDays(1) }, LojaDeTeste.Admin);
        var prod = LojaDeTeste.Produto("Pastel", 8m, 3m, 50);
        var pedidos = new PedidoServico();
        var pedido = pedidos.Abrir(TipoPedido.Comanda, Random.Shared.Next(100000, 999999).ToString(), LojaDeTeste.Admin);
        pedidos.AdicionarItens(pedido.Id, [new ItemPedidoNovo(prod.Id, 3)], LojaDeTeste.Admin);
        var (f1, p1) = (Ferramenta("financeiro_resumo"), Ferramenta("pedidos_abertos"));

        Assert.Equal(100m, APagar(f1) - APagar(f0));   // só a 1ª parcela vence nos próximos 30 dias
        Assert.Equal(1m, Num(p1, "total") - Num(p0, "total"));
    }

    [Fact]
    public void Toda_ferramenta_responde_sem_erro_e_nome_desconhecido_da_erro()
    {
        BancoDeTeste.Garantir();
        var caixa = LojaDeTeste.AbrirCaixa();   // um caixa aberto com venda, para o resumo dos caixas ter o que somar
        LojaDeTeste.Vender(caixa, LojaDeTeste.Produto("Lápis", 2m, 1m, 10), 1, FormaPagamento.Pix);
        foreach (var f in AssistenteFerramentas.Todas)
        {
            var j = Ferramenta(f.Nome, """{"busca":"pr"}""");   // caixa_resumo devolve a lista dos caixas
            Assert.False(j.ValueKind == JsonValueKind.Object && j.TryGetProperty("erro", out _), f.Nome + ": " + j);
        }
        LojaDeTeste.FecharCaixa(caixa);
        Assert.True(Ferramenta("apagar_tudo").TryGetProperty("erro", out _));
        Assert.True(Ferramenta("vendas_resumo", "{nao e json").TryGetProperty("erro", out _));
    }

    [Fact]
    public void Limite_diario_recusa_a_pergunta_depois_do_teto()
    {
        BancoDeTeste.Garantir();
        var cfg = AssistenteConfiguracao.Padrao with { Habilitado = true, OrcamentoMensal = 100_000m };
        var hoje = AssistenteUso.Situacao(LojaDeTeste.Admin, cfg).PerguntasHojeUsuario;
        cfg = cfg with { LimiteDiarioUsuario = hoje + 1 };

        AssistenteUso.ExigirDisponivel(LojaDeTeste.Admin, cfg);
        AssistenteUso.Registrar(LojaDeTeste.Admin, cfg.Modelo, 1200, 300, 0.05m, sucesso: true);
        var erro = Assert.Throws<RegraNegocioException>(() => AssistenteUso.ExigirDisponivel(LojaDeTeste.Admin, cfg));
        Assert.Contains($"limite de {hoje + 1} perguntas", erro.Message);
        Assert.Throws<RegraNegocioException>(() => AssistenteUso.ExigirDisponivel(LojaDeTeste.Admin, cfg with { Habilitado = false, LimiteDiarioUsuario = 1000 }));
        Assert.Contains(AssistenteUso.PorUsuarioNoMes(), u => u.Usuario == BancoDeTeste.Admin.Nome && u.Perguntas >= 1 && u.Custo >= 0.05m);
    }

    [Fact]
    public void Configuracao_gravada_volta_na_leitura_e_a_chave_fica_neste_computador()
    {
        BancoDeTeste.Garantir();
        var (antes, chaveAntes) = (AssistenteConfiguracao.Ler(), AssistenteSegredo.ObterChave());
        try
        {
            var nova = new ConfiguracaoAssistente(true, "claude-haiku-5-5", 123.45m, 7, 5.25m);
            AssistenteConfiguracao.Salvar(nova, LojaDeTeste.Admin);
            Assert.Equal(nova, AssistenteConfiguracao.Ler());
            Assert.Throws<RegraNegocioException>(() => AssistenteConfiguracao.Salvar(nova with { LimiteDiarioUsuario = 0 }, LojaDeTeste.Admin));
            Assert.Throws<RegraNegocioException>(() => AssistenteConfiguracao.Salvar(nova, -1));

            AssistenteSegredo.Salvar(AssistenteSegredo.Normalizar(" sk-ant-teste\n 1234abcd "));
            Assert.Equal("sk-ant-…abcd", AssistenteSegredo.Mascarar(AssistenteSegredo.ObterChave()));
            AssistenteSegredo.Salvar(null);
            Assert.Null(AssistenteSegredo.ObterChave());
        }
        finally
        {
            AssistenteConfiguracao.Salvar(antes, LojaDeTeste.Admin);
            AssistenteSegredo.Salvar(chaveAntes);
        }
    }
}
