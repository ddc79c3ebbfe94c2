/*
 * Tests the self-service totem service over the shared test database. Orders from the totem share
 * the day's ticket sequence with counter orders, get their prices checked against the catalogue,
 * and send only kitchen items to the kitchen. Invalid input is refused with RegraNegocioException.
 * Only an administrator may change which products the totem shows and its settings. Settings live
 * in the shared configuration store, so the settings test saves the old values and writes them
 * back.
 */
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class TotemTestes
{
    /// <summary>
    /// One service instance per test; xUnit builds a new class instance for each Fact.
    /// </summary>
    private readonly TotemServico _t = new();
    private static int Uid => BancoDeTeste.Admin.Id;

    [Fact]
    public void Pedido_do_totem_recebe_a_senha_do_dia_e_vai_para_a_cozinha()
    {
        var lanche = PedidosTestes.NovoProduto(SetorPreparo.Cozinha, 20m);
        var refri = PedidosTestes.NovoProduto(SetorPreparo.Balcao, 6m);
        // a senha do dia é uma só para balcão e totem
        var balcao = new PedidoServico().Abrir(TipoPedido.Balcao, null, Uid, dados: new DadosPedido());

        var p = _t.CriarPedido([new ItemPedidoTotem(lanche.Id, 2, "bem passado", 20m), new ItemPedidoTotem(refri.Id, 1)],
            "  maria   souza ", "sem sal", paraViagem: true);

        // The counter order was opened just before, so the totem order must take the next number
        // in the same daily sequence.
        Assert.Equal(balcao.Senha + 1, p.Senha);
        // The total is 2 × 20 + 1 × 6 = 46. The name is trimmed, inner spaces are collapsed and
        // each word is capitalised, and the take-away flag is written in front of the note.
        Assert.Equal((TipoPedido.Totem, "Maria Souza", "PARA VIAGEM — sem sal", 46m), (p.Tipo, p.ClienteNome, p.Observacao, p.Total));
        // The kitchen item waits as Pendente, while the counter item is already PedidoPronto, in
        // the order the items were sent.
        Assert.Equal([StatusItemPedido.Pendente, StatusItemPedido.PedidoPronto], p.Itens.Select(i => i.Status));
        Assert.Equal(lanche.Id, Assert.Single(new PedidoServico().Cozinha(null), i => i.PedidoId == p.Id).ProdutoId);
        Assert.Contains(new PedidoServico().Listar(new FiltroPedidos { Tipos = [TipoPedido.Totem] }), x => x.Id == p.Id);
        Assert.Equal(p.Senha, _t.ResumoHoje().UltimaSenha);
        // o cliente paga no caixa dizendo a senha
        Assert.Contains(new PdvConsultaServico().BuscarPedidos(p.Senha.ToString()!), x => x.Id == p.Id);
        // FormatarSenha pads the ticket to three digits, as "D3" does.
        Assert.Equal(p.Senha!.Value.ToString("D3"), TotemServico.FormatarSenha(p.Senha));
    }

    [Fact]
    public void Preco_mudado_recusa_o_pedido_com_os_precos_novos_e_nao_gasta_senha()
    {
        var lanche = PedidosTestes.NovoProduto(SetorPreparo.Cozinha, 20m);
        var antes = _t.ResumoHoje();
        // Two lines of the same product both quote the stale price 18, but the exception lists
        // that product only once, with its current price of 20.
        var erro = Assert.Throws<PrecoAlteradoException>(() =>
            _t.CriarPedido([new ItemPedidoTotem(lanche.Id, 1, null, 18m), new ItemPedidoTotem(lanche.Id, 1, null, 18m)], null, null, null));
        Assert.Equal(20m, Assert.Single(erro.NovosPrecos).Value);
        // A refused order must leave the day's order count and last ticket as they were.
        Assert.Equal((antes.Pedidos, antes.UltimaSenha), (_t.ResumoHoje().Pedidos, _t.ResumoHoje().UltimaSenha));
    }

    [Fact]
    public void Pedido_invalido_do_cliente_e_recusado()
    {
        var lanche = PedidosTestes.NovoProduto(SetorPreparo.Cozinha, 20m);
        var pesado = PedidosTestes.NovoProduto(SetorPreparo.Nenhum, 30m, pesavel: true);
        // The cases in turn: an empty list, a fractional quantity of a unit product, a quantity of
        // 100, a product sold by weight, an unknown product id, and a customer name made only of
        // digits.
        Assert.Throws<RegraNegocioException>(() => _t.CriarPedido([], null, null, null));
        Assert.Throws<RegraNegocioException>(() => _t.CriarPedido([new ItemPedidoTotem(lanche.Id, 1.5m)], null, null, null));
        Assert.Throws<RegraNegocioException>(() => _t.CriarPedido([new ItemPedidoTotem(lanche.Id, 100)], null, null, null));
        Assert.Throws<RegraNegocioException>(() => _t.CriarPedido([new ItemPedidoTotem(pesado.Id, 1)], null, null, null));
        Assert.Throws<RegraNegocioException>(() => _t.CriarPedido([new ItemPedidoTotem(-1, 1)], null, null, null));
        Assert.Throws<RegraNegocioException>(() => _t.CriarPedido([new ItemPedidoTotem(lanche.Id, 1)], "123", null, null));
    }

    [Fact]
    public void Cardapio_e_preferencias_do_totem_so_o_administrador_muda()
    {
        var lanche = PedidosTestes.NovoProduto(SetorPreparo.Cozinha, 20m);
        var op = UsuariosTestes.Novo(PerfilUsuario.Operador);
        Assert.Throws<RegraNegocioException>(() => _t.DefinirExibicao(new Dictionary<int, bool> { [lanche.Id] = true }, op.Id));
        Assert.Throws<RegraNegocioException>(() => _t.SalvarConfig(new ConfigTotem("Oi", false, false), op.Id));

        Assert.DoesNotContain(_t.Cardapio(), i => i.Id == lanche.Id);
        // DefinirExibicao returns how many products actually changed, so setting the same flag a
        // second time returns 0.
        Assert.Equal(1, _t.DefinirExibicao(new Dictionary<int, bool> { [lanche.Id] = true }, Uid));
        Assert.Equal(0, _t.DefinirExibicao(new Dictionary<int, bool> { [lanche.Id] = true }, Uid));
        // A product created without a category is listed under "Outros".
        Assert.Contains(_t.Cardapio(), i => i.Id == lanche.Id && i.Categoria == "Outros");
        Assert.Equal(lanche.Id, _t.BuscarPorCodigo(lanche.Codigo)!.Id);
        Assert.True(Assert.Single(_t.ListarParaConfigurar(lanche.Codigo, null, somenteNoCardapio: true)).ExibirNoTotem);

        var cfg = new ConfiguracaoServico();
        // Snapshot of the three totem keys, so the finally block can put the shared configuration
        // back even if an assertion fails.
        var antes = new[] { TotemServico.ChaveMensagem, TotemServico.ChavePedirNome, TotemServico.ChavePerguntarLocal }
            .ToDictionary(k => k, k => cfg.Obter(k));
        try
        {
            _t.SalvarConfig(new ConfigTotem(" Bem-vindo! ", false, true), Uid);
            // The welcome message is stored trimmed.
            Assert.Equal(new ConfigTotem("Bem-vindo!", false, true), _t.ObterConfig());
        }
        finally { cfg.Salvar(antes, Uid); }
    }
}
