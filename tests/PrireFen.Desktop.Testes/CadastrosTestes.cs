using PrireFen.Dados.Servicos;
using PrireFen.Desktop.ViewModels;
using PrireFen.Testes;
using Xunit;

namespace PrireFen.Desktop.Testes;

public class CadastrosTestes
{
    [Fact]
    public async Task Salvar_fornecedor_novo_limpa_o_formulario()
    {
        BancoDeTeste.Garantir();
        Sessao.Usuario = BancoDeTeste.Admin;
        var nome = "Distribuidora " + Guid.NewGuid().ToString("N")[..8];
        var tela = new FornecedoresViewModel { Nome = nome };

        await tela.SalvarCommand.ExecuteAsync(null);

        // O formulário volta limpo: um segundo Salvar não grava o mesmo fornecedor outra vez.
        Assert.Equal("", tela.Nome);
        Assert.Single(new FornecedorServico().Listar(incluirInativos: true), f => f.Nome == nome);
    }
}
