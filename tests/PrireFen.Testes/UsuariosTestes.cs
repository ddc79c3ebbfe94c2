/*
 * Tests user accounts: creating the first administrator in an empty database, login rules, editing
 * users and badge codes. Novo is also used by other test classes to create a user with a given
 * profile through the administrator, with the default password "Senha@123". Authentication
 * failures are checked by their exact messages, so wrong passwords and unknown states cannot be
 * told apart.
 */
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class UsuariosTestes
{
    /// <summary>
    /// Static and shared by every test, including the one that swaps in another database through
    /// EmOutroBanco.
    /// </summary>
    private static readonly UsuarioServico Usuarios = new();

    /// <summary>Um usuário novo gravado pelo administrador, como a tela de usuários grava.</summary>
    internal static Usuario Novo(PerfilUsuario perfil, bool podeAutorizar = false, bool celular = false, string senha = "Senha@123") =>
        Usuarios.Salvar(new Usuario
        {
            Login = "u" + Guid.NewGuid().ToString("N")[..10], Nome = "Usuário " + perfil,
            Perfil = perfil, PodeAutorizar = podeAutorizar, AcessoMobile = celular, Ativo = true,
        }, senha, BancoDeTeste.Admin.Id);

    [Fact]
    public void Banco_vazio_cria_o_primeiro_administrador_que_depois_entra()
    {
        // EmOutroBanco runs the body against a fresh database named t1_primeiro, so "no user yet"
        // holds. The shared test database would already have the admin.
        BancoDeTeste.EmOutroBanco(BancoDeTeste.Novo("t1_primeiro"), () =>
        {
            Banco.Inicializar();
            Assert.False(Usuarios.ExisteAlgumUsuario());

            // The login " Dono " is stored trimmed and in lower case as "dono".
            var adm = Usuarios.CriarPrimeiroAdministrador(" Dono ", "Dono da Loja", "segredo1");
            Assert.True(Usuarios.ExisteAlgumUsuario());
            Assert.Equal("dono", adm.Login);
            // Login matching ignores case. The third argument marks a login from the phone; false
            // here means a desktop login.
            Assert.Equal(adm.Id, Usuarios.Autenticar("DONO", "segredo1", false)!.Id);

            var erro = Assert.Throws<RegraNegocioException>(() => Usuarios.Autenticar("dono", "errada1", false));
            Assert.Equal("Usuário ou senha inválidos.", erro.Message);
            // Once any user exists, a second call to create the first administrator is refused.
            Assert.Throws<RegraNegocioException>(() => Usuarios.CriarPrimeiroAdministrador("outro", "Outro", "segredo2"));

            // O único administrador ativo não pode deixar de ser administrador.
            adm.Perfil = PerfilUsuario.Operador;
            // The in-memory object was changed to Operador. The save is refused and the stored row
            // still says administrator, as the next line checks.
            Assert.Throws<RegraNegocioException>(() => Usuarios.Salvar(adm, null, adm.Id));
            Assert.True(Usuarios.Obter(adm.Id)!.EhAdministrador);

            // A window from yesterday to tomorrow takes in every audit entry written today,
            // whatever the time of day.
            var logs = Auditoria.Listar(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)).Select(l => l.Acao).ToList();
            Assert.Contains("Administrador inicial criado", logs);
            Assert.Contains("Login recusado", logs);
        });
    }

    [Fact]
    public void Login_recusa_usuario_desativado_e_celular_sem_acesso()
    {
        var u = Novo(PerfilUsuario.Operador);
        Assert.NotNull(Usuarios.Autenticar(u.Login, "Senha@123", false));
        // Novo leaves AcessoMobile off unless asked, so the same password from the phone is
        // refused with a message about the phone.
        Assert.Contains("celular", Assert.Throws<RegraNegocioException>(() => Usuarios.Autenticar(u.Login, "Senha@123", true)).Message);

        u.Ativo = false;
        Usuarios.Salvar(u, null, BancoDeTeste.Admin.Id);
        // With the right password the message names the deactivated account.
        Assert.Contains("desativado", Assert.Throws<RegraNegocioException>(() => Usuarios.Autenticar(u.Login, "Senha@123", false)).Message);
        // Senha errada de um desativado não revela que ele existe.
        Assert.Equal("Usuário ou senha inválidos.", Assert.Throws<RegraNegocioException>(() => Usuarios.Autenticar(u.Login, "outra123", false)).Message);
    }

    [Fact]
    public void Administrador_cadastra_e_edita_usuario_sem_trocar_a_senha()
    {
        // celular: true turns on AcessoMobile, so the phone login on the next line is accepted.
        var u = Novo(PerfilUsuario.Caixa, celular: true);
        Assert.Equal(u.Id, Usuarios.Autenticar(u.Login, "Senha@123", true)!.Id);

        // The copy sends the login in upper case and the name padded with spaces, and saving it
        // with an empty password must keep the old one.
        var copia = new Usuario { Id = u.Id, Login = u.Login.ToUpperInvariant(), Nome = " Novo Nome ", Perfil = PerfilUsuario.Operador, Ativo = true };
        Usuarios.Salvar(copia, "", BancoDeTeste.Admin.Id);
        var lido = Usuarios.Obter(u.Id)!;
        // The name is stored trimmed, and the stored login is unchanged: it matches the original
        // lower-case one.
        Assert.Equal(("Novo Nome", PerfilUsuario.Operador, u.Login), (lido.Nome, lido.Perfil, lido.Login));
        Assert.NotNull(Usuarios.Autenticar(u.Login, "Senha@123", false));

        // Login repetido, senha fraca e quem não é administrador são recusados.
        var outro = new Usuario { Login = u.Login, Nome = "Outro", Perfil = PerfilUsuario.Caixa };
        Assert.Contains("já está em uso", Assert.Throws<RegraNegocioException>(() => Usuarios.Salvar(outro, "Senha@123", BancoDeTeste.Admin.Id)).Message);
        // A login containing a space fails the login format check.
        outro.Login = "o d";
        Assert.Contains("Login deve ter", Assert.Throws<RegraNegocioException>(() => Usuarios.Salvar(outro, "Senha@123", BancoDeTeste.Admin.Id)).Message);
        outro.Login = "o" + Guid.NewGuid().ToString("N")[..10];
        // "123" is refused as too weak a password.
        Assert.Throws<RegraNegocioException>(() => Usuarios.Salvar(outro, "123", BancoDeTeste.Admin.Id));
        // The acting user is a Caixa, not an administrator, so the save is refused.
        Assert.Throws<RegraNegocioException>(() => Usuarios.Salvar(outro, "Senha@123", u.Id));
    }

    [Fact]
    public void Cracha_gerado_e_gravado_e_as_regras_do_codigo()
    {
        var adm = BancoDeTeste.Admin.Id;
        var u = Novo(PerfilUsuario.Operador, podeAutorizar: true);
        // A generated badge code is 12 digits and never starts with zero.
        var codigo = UsuarioServico.GerarCodigoCracha();
        Assert.Matches("^[1-9][0-9]{11}$", codigo);

        Usuarios.DefinirCracha(u.Id, codigo, adm);
        // Only a hash of the code is stored on the user.
        Assert.NotNull(Usuarios.Obter(u.Id)!.CrachaHash);

        var outro = Novo(PerfilUsuario.Operador);
        // A code already linked to one user cannot be given to another.
        Assert.Contains("outro usuário", Assert.Throws<RegraNegocioException>(() => Usuarios.DefinirCracha(outro.Id, codigo, adm)).Message);
        // The cases in turn: a code that is too short, the user's own login, the user's password,
        // and an actor who can authorise but is not an administrator.
        Assert.Throws<RegraNegocioException>(() => Usuarios.DefinirCracha(outro.Id, "12345", adm));
        Assert.Throws<RegraNegocioException>(() => Usuarios.DefinirCracha(outro.Id, outro.Login, adm));
        Assert.Throws<RegraNegocioException>(() => Usuarios.DefinirCracha(outro.Id, "Senha@123", adm));
        Assert.Throws<RegraNegocioException>(() => Usuarios.DefinirCracha(outro.Id, "987654321", u.Id));

        // Passing null removes the badge and clears the stored hash.
        Usuarios.DefinirCracha(u.Id, null, adm);
        Assert.Null(Usuarios.Obter(u.Id)!.CrachaHash);
    }
}
