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
}
