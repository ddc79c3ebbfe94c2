using Npgsql;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>O que o instalador do servidor (PrireFen.Servidor) faz no Dados: o arquivo de conexão e a redefinição do administrador.</summary>
public class InstaladorTestes
{
    [Fact]
    public void Arquivo_de_conexao_salvo_pelo_servidor_abre_o_banco_no_caixa()
    {
        var cs = new NpgsqlConnectionStringBuilder(BancoDeTeste.Garantir());
        var arquivo = Path.Combine(Path.GetTempPath(), $"conexao-{Guid.NewGuid():N}{ArquivoConexao.Extensao}");
        try
        {
            // Como o SalvarArquivo_Click: os endereços da rede e o nome do computador, separados por vírgula.
            ArquivoConexao.Salvar(arquivo, $"{cs.Host},localhost", cs.Port, cs.Database!, cs.Username!, cs.Password!);
            // E como o Importar_Click da tela de conexão do caixa: lê e testa.
            var cfg = ArquivoConexao.Ler(arquivo);
            Assert.Equal((cs.Host + ",localhost", cs.Port, cs.Database, cs.Username, cs.Password),
                (cfg.Host, cfg.Porta, cfg.Banco, cfg.Usuario, cfg.Senha));
            Assert.Null(Banco.TestarConexao(cfg.MontarConnectionString()));

            // Outra versão do formato, ou um arquivo que não existe, são recusados.
            File.WriteAllText(arquivo, File.ReadAllText(arquivo).Replace("\"Formato\": 1", "\"Formato\": 2"));
            Assert.Throws<InvalidDataException>(() => ArquivoConexao.Ler(arquivo));
            File.Delete(arquivo);
            Assert.Throws<InvalidDataException>(() => ArquivoConexao.Ler(arquivo));
        }
        finally { File.Delete(arquivo); }
    }

    [Fact]
    public void Redefinir_administrador_reativa_o_login_ou_cria_e_recusa_senha_fraca()
    {
        var admin = BancoDeTeste.Admin;
        var usuarios = new UsuarioServico();
        var login = "inst" + Guid.NewGuid().ToString("N")[..8];
        var u = usuarios.Salvar(new Usuario { Login = login, Nome = "Esquecido", Perfil = PerfilUsuario.Caixa, Ativo = false }, "Velha@123", admin.Id);

        // Como o RedefinirAdmin_Click: o login como foi digitado e a senha nova.
        usuarios.RedefinirAdministrador("  " + login.ToUpperInvariant() + " ", "Nova@Senha1");
        var entrou = usuarios.Autenticar(login, "Nova@Senha1", false)!;
        Assert.Equal(u.Id, entrou.Id);
        Assert.True(entrou.Ativo && entrou.EhAdministrador);

        var novo = "inst" + Guid.NewGuid().ToString("N")[..8];
        usuarios.RedefinirAdministrador(novo, "Nova@Senha1");
        Assert.True(usuarios.Autenticar(novo, "Nova@Senha1", false)!.EhAdministrador);

        Assert.Throws<RegraNegocioException>(() => usuarios.RedefinirAdministrador(login, "123"));
        Assert.NotNull(usuarios.Autenticar(login, "Nova@Senha1", false));
    }
}
