/*
 * Tests for user permissions and supervisor approval, checking each profile's level for a
 * permission key and the three ways an action gets approved: by the user themselves, by a
 * supervisor's badge or by a supervisor's login and password. Users come from UsuariosTestes.Novo
 * and badges from GerarCodigoCracha, so each test has its own people. Each terminal name is new,
 * which matters because failed attempts are counted per terminal. One static AutorizacaoServico
 * serves every test.
 */
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class PermissaoTestes
{
    private static readonly AutorizacaoServico Autorizacao = new();

    /// <summary>
    /// A unique terminal name keeps lockouts from one test out of the others.
    /// </summary>
    private static string Terminal() => "pdv-" + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void Caixa_sem_a_permissao_e_liberado_pelo_cracha_do_supervisor()
    {
        var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        var supervisor = UsuariosTestes.Novo(PerfilUsuario.Operador, podeAutorizar: true);
        var cracha = UsuarioServico.GerarCodigoCracha();
        new UsuarioServico().DefinirCracha(supervisor.Id, cracha, BancoDeTeste.Admin.Id);

        using (var db = Banco.Criar())
            Assert.Equal(NivelPermissao.AUTORIZAR, Permissao.Nivel(db, caixa, Perm.VendaCancelar));
        Assert.False(Permissao.Pode(caixa, Perm.VendaCancelar));
        Assert.Null(Autorizacao.AutorizarProprio(caixa.Id, "Cancelar venda", null, Terminal()));

        var terminal = Terminal();
        // A valid badge returns the supervisor and writes an audit row naming supervisor,
        // requester, method and action.
        var quem = Autorizacao.AutorizarPorCracha(cracha, "Cancelar venda", "Venda 12", caixa.Id, terminal, Perm.VendaCancelar);
        Assert.Equal(supervisor.Id, quem!.Id);
        using (var db = Banco.Criar())
        {
            var linha = db.Autorizacoes.Single(a => a.Terminal == terminal);
            Assert.Equal((supervisor.Id, caixa.Id, "Crachá", "Cancelar venda"), (linha.SupervisorId, linha.SolicitanteId, linha.Metodo, linha.Acao));
            // O serviço que cancela aceita o supervisor devolvido e recusa sem ele.
            Assert.Equal(supervisor.Id, Permissao.Exigir(db, caixa.Id, Perm.VendaCancelar, quem.Id, "negado")!.Id);
            // Exigir returns the supervisor when one is given and throws the caller's message when
            // none is.
            Assert.Equal("negado", Assert.Throws<RegraNegocioException>(() => Permissao.Exigir(db, caixa.Id, Perm.VendaCancelar, null, "negado")).Message);
        }
    }

    [Fact]
    public void Senha_do_supervisor_autoriza_e_quem_nao_e_supervisor_nao_autoriza()
    {
        var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        var supervisor = UsuariosTestes.Novo(PerfilUsuario.Operador, podeAutorizar: true);
        var operador = UsuariosTestes.Novo(PerfilUsuario.Operador);

        // Password approval succeeds only for a user who can authorize; a plain operator gets "não
        // tem permissão", and a wrong password gets "inválidos".
        Assert.Equal(supervisor.Id, Autorizacao.AutorizarPorSenha(supervisor.Login, "Senha@123", "Sangria", null, caixa.Id, Terminal(), Perm.CaixaSangria)!.Id);
        Assert.Contains("não tem permissão", Assert.Throws<RegraNegocioException>(() =>
            Autorizacao.AutorizarPorSenha(operador.Login, "Senha@123", "Sangria", null, caixa.Id, Terminal(), Perm.CaixaSangria)).Message);
        Assert.Contains("inválidos", Assert.Throws<RegraNegocioException>(() =>
            Autorizacao.AutorizarPorSenha(supervisor.Login, "errada12", "Sangria", null, caixa.Id, Terminal(), Perm.CaixaSangria)).Message);
        // O supervisor logado autoriza a própria ação sem abrir o pedido.
        Assert.Equal(supervisor.Id, Autorizacao.AutorizarProprio(supervisor.Id, "Sangria", null, Terminal())!.Id);
    }

    [Fact]
    public void Cinco_tentativas_erradas_bloqueiam_a_autorizacao_no_terminal()
    {
        var supervisor = UsuariosTestes.Novo(PerfilUsuario.Operador, podeAutorizar: true);
        var cracha = UsuarioServico.GerarCodigoCracha();
        new UsuarioServico().DefinirCracha(supervisor.Id, cracha, BancoDeTeste.Admin.Id);
        var terminal = Terminal();

        // Attempts 1 to MaxTentativas − 1 each report their count. The message text holds the
        // literal 5, so both must agree for EndsWith to pass.
        for (var i = 1; i < AutorizacaoServico.MaxTentativas; i++)
            Assert.EndsWith($"Tentativa {i} de 5.", Assert.Throws<RegraNegocioException>(() =>
                Autorizacao.AutorizarPorCracha("000000000", "Cancelar", null, null, terminal)).Message);
        // The attempt that reaches MaxTentativas locks the terminal, after which even the right
        // badge is refused there.
        Assert.Contains("bloqueada", Assert.Throws<RegraNegocioException>(() =>
            Autorizacao.AutorizarPorCracha("000000000", "Cancelar", null, null, terminal)).Message);

        Assert.NotNull(AutorizacaoServico.Bloqueio(terminal));
        Assert.Contains("Muitas tentativas", Assert.Throws<RegraNegocioException>(() =>
            Autorizacao.AutorizarPorCracha(cracha, "Cancelar", null, null, terminal)).Message);
        // Outro terminal não é afetado.
        Assert.Equal(supervisor.Id, Autorizacao.AutorizarPorCracha(cracha, "Cancelar", null, null, Terminal())!.Id);
    }

    [Fact]
    public void Perfil_caixa_e_negado_na_gestao_mesmo_com_supervisor()
    {
        var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        var operador = UsuariosTestes.Novo(PerfilUsuario.Operador);
        using var db = Banco.Criar();
        // NEGAR can't be lifted by a supervisor: Exigir throws for the Caixa even with the admin
        // as approver. A key with no rule falls to NEGAR.
        Assert.Equal(NivelPermissao.NEGAR, Permissao.Nivel(db, caixa, Perm.ProdutoEditar));
        Assert.Equal(NivelPermissao.LIBERAR, Permissao.Nivel(db, operador, Perm.ProdutoEditar));
        Assert.Equal(NivelPermissao.NEGAR, Permissao.Nivel(db, operador, Perm.UsuarioGerir));
        Assert.Equal(NivelPermissao.NEGAR, Permissao.Nivel(db, operador, "chave.inexistente"));
        Assert.Throws<RegraNegocioException>(() => Permissao.Exigir(db, caixa.Id, Perm.ProdutoEditar, BancoDeTeste.Admin.Id, "negado"));
    }
}
