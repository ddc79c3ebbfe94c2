/*
 * Tests the device Hub against Escuta listeners that stand in for equipment on loopback TCP. The
 * cases cover a network printer receiving its configured command, a scale and a cash drawer bound
 * to this terminal, and exit gates released when a sale is paid. Each test switches the
 * Dispositivos module on for its own duration and saves devices through DispositivoServico. It
 * then calls Hub and compares the raw text that reached each listener.
 */
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Perifericos;
using PrireFen.Dominio;
using PrireFen.Testes;
using Xunit;

namespace PrireFen.Desktop.Testes;

public class PerifericosTestes
{
    [Fact]
    public async Task Impressora_de_rede_recebe_o_cupom_pelo_teste_do_dispositivo()
    {
        BancoDeTeste.Garantir();
        var admin = BancoDeTeste.Admin.Id;
        using var modulo = ModulosDoTeste.Ligar(Modulos.Dispositivos);
        using var impressora = new Escuta();
        // O mesmo caminho do botão Testar do cadastro: grava pelo serviço e testa pelo Hub.
        var d = new DispositivoServico().Salvar(new Dispositivo
        {
            Nome = "Impressora " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Impressora,
            Conexao = ConexaoDispositivo.Tcp, Endereco = impressora.Endereco,
            Parametros = """{"comando":"\\x1B@CUPOM 42\\nTOTAL 30,00\\n\\x1DV\\x00","formato":"Texto"}""",
        }, admin);

        var r = await Hub.TestarAsync(d, admin);
        Assert.True(r.Sucesso, r.Mensagem);
        Assert.Equal("\x1B@CUPOM 42\nTOTAL 30,00\n\x1DV\0", await impressora.Texto());
    }

    [Fact]
    public async Task Caixa_le_o_peso_da_balanca_e_abre_a_gaveta_deste_computador()
    {
        BancoDeTeste.Garantir();
        var admin = BancoDeTeste.Admin.Id;
        using var modulo = ModulosDoTeste.Ligar(Modulos.Dispositivos);
        // Toledo: o pedido é ENQ (05) e a resposta vem entre STX e ETX, com três casas implícitas.
        using var balanca = new Escuta("\u000201250\u0003");
        using var gaveta = new Escuta();
        var servico = new DispositivoServico();
        servico.Salvar(new Dispositivo
        {
            Nome = "Balança " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Balanca, Conexao = ConexaoDispositivo.Tcp,
            Endereco = balanca.Endereco, Terminal = Banco.Terminal,
        }, admin);
        servico.Salvar(new Dispositivo
        {
            Nome = "Gaveta " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Gaveta, Conexao = ConexaoDispositivo.Tcp,
            Endereco = gaveta.Endereco, Terminal = Banco.Terminal,
        }, admin);
        // Called after both saves, so the Hub's device lookups see the two devices just saved.
        Hub.InvalidarCache();

        Assert.Equal(1.25m, await Hub.LerPesoAsync());
        // The scale listener keeps what it received, so after the weight is returned it holds the
        // single request that was answered.
        Assert.Equal("\x05", await balanca.Texto());
        Assert.True(await Hub.AbrirGavetaAsync());
        // Sem comando no cadastro, a gaveta recebe o pulso padrão.
        Assert.Equal("\x1Bp\0\x19\xFA", await gaveta.Texto());
    }

    [Fact]
    public async Task Venda_paga_libera_so_a_saida_de_qualquer_venda_e_nao_a_de_comanda()
    {
        BancoDeTeste.Garantir();
        var admin = BancoDeTeste.Admin.Id;
        using var modulo = ModulosDoTeste.Ligar(Modulos.Dispositivos);
        using var saida = new Escuta();
        using var daComanda = new Escuta();
        var servico = new DispositivoServico();
        // Saves an exit gate on this terminal with the given liberarAoPagar rule. Both gates send
        // ABRE as plain text, so only which listener received it tells them apart.
        Dispositivo Cancela(Escuta e, string liberar) => servico.Salvar(new Dispositivo
        {
            Nome = "Saída " + Guid.NewGuid().ToString("N")[..6], Tipo = TipoDispositivo.Cancela, Conexao = ConexaoDispositivo.Tcp,
            Endereco = e.Endereco, Terminal = Banco.Terminal,
            Parametros = $$"""{"comando":"ABRE","formato":"Texto","liberarAoPagar":"{{liberar}}"}""",
        }, admin);
        var livre = Cancela(saida, "QualquerVenda");
        Cancela(daComanda, "ComandaOuPedido");
        Hub.InvalidarCache();

        // Uma venda de balcão, sem comanda, paga como no PDV.
        var produto = new ProdutoServico().Salvar(new Produto
        { Codigo = "P" + Guid.NewGuid().ToString("N")[..10], Nome = "SAIDA", Unidade = "UN", PrecoVenda = 5m, Ativo = true }, 1m, admin);
        var caixas = new CaixaServico();
        // The sale below is finalised in a cash session opened here with zero float. The finally
        // block closes it again, so later tests can open their own on the same terminal.
        var caixa = caixas.Abrir(Banco.Terminal, 0m, admin);
        try
        {
            var venda = new VendaServico().Finalizar(new VendaRequisicao
            {
                Chave = Guid.NewGuid(), CaixaId = caixa.Id, UsuarioId = admin, Itens = [new ItemVenda(produto.Id, 1m)],
                Pagamentos = [new PagamentoNovo(FormaPagamento.Pix, 5m, null, null, null, 1)],
            });
            // Só a de qualquer venda abre: a da comanda ficaria no texto junto.
            Assert.Equal($"Saída liberada: {livre.Nome}", await Hub.LiberarSaidaAoPagarAsync(venda.Id, admin));
            Assert.Equal("ABRE", await saida.Texto());
        }
        finally { caixas.Fechar(caixa.Id, 0m, null, admin); }
    }
}
