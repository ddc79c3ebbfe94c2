/*
 * Checks what the settings screen changes. Company data and the mobile port are read back
 * normalised. PDV rules saved as settings alter PdvRegras and a cashier's permission level. The
 * tests also cover changing one's own password and renaming a terminal. Settings tests write
 * through one shared ConfiguracaoServico and put the previous values back in finally blocks. The
 * rename test runs in its own database with a portable config file, then restores the original
 * local configuration.
 */
using System.Text.Json;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class ConfiguracaoTestes
{
    /// <summary>
    /// Shared by Gravar and every test in the class.
    /// </summary>
    private static readonly ConfiguracaoServico Config = new();

    /// <summary>Grava como a tela grava e devolve os valores de antes, para restaurar.</summary>
    private static Dictionary<string, string?> Gravar(Dictionary<string, string?> valores)
    {
        BancoDeTeste.Garantir();
        var todas = Config.Todas();
        // Only the keys about to be written are captured; GetValueOrDefault gives null for keys
        // not yet set, so the restore writes those back as null.
        var antes = valores.Keys.ToDictionary(k => k, k => todas.GetValueOrDefault(k));
        // Saved with the administrator id, which puts that user on the audit entry checked later.
        Config.Salvar(valores, BancoDeTeste.Admin.Id);
        return antes;
    }

    [Fact]
    public void Dados_da_empresa_salvos_voltam_na_leitura()
    {
        var nome = "Loja " + Guid.NewGuid().ToString("N")[..8];
        // The name is padded with spaces and the phone holds only spaces, to check trimming and
        // blank-to-null.
        var antes = Gravar(new()
        {
            [ConfiguracaoServico.EmpresaNome] = "  " + nome + " ",
            [ConfiguracaoServico.EmpresaTelefone] = "   ",
            [ConfiguracaoServico.MobilePorta] = "5123",
        });
        // The finally block restores the captured values even when an assertion fails.
        try
        {
            var todas = Config.Todas();
            // The name is stored trimmed, and the blank phone reads back as null.
            Assert.Equal(nome, todas[ConfiguracaoServico.EmpresaNome]);
            Assert.Null(todas[ConfiguracaoServico.EmpresaTelefone]);
            Assert.Equal(5123, Config.PortaMobile());
            // A search of the audit log for the unique name finds the change attributed to the
            // administrator.
            Assert.Contains(Auditoria.Listar(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1), nome),
                l => l.Acao == "Configurações alteradas" && l.UsuarioId == BancoDeTeste.Admin.Id);

            // Port 80 is saved without error, but PortaMobile then answers PortaPadrao instead.
            Config.Salvar(new Dictionary<string, string?> { [ConfiguracaoServico.MobilePorta] = "80" });
            Assert.Equal(ConfiguracaoServico.PortaPadrao, Config.PortaMobile());
        }
        finally { Config.Salvar(antes); }
    }

    [Fact]
    public void Regras_do_pdv_gravadas_pela_tela_valem_no_caixa()
    {
        // PdvRegras.Gravar turns the decimal into the stored text that Ler parses back.
        var antes = Gravar(new()
        {
            [PdvRegras.DescontoMaxPercentualChave] = PdvRegras.Gravar(8.5m),
            [PdvRegras.ExigirSupervisorCancelarItemChave] = "true",
            [PdvRegras.SangriaMaxSemSupervisorChave] = PdvRegras.Gravar(0m),
            [PdvRegras.EtiquetaBalancaModoChave] = "peso",
            [PdvRegras.ValidadeValeDiasChave] = "0",
        });
        try
        {
            var r = PdvRegras.Ler();
            Assert.Equal((8.5m, true, 0m, ModoEtiquetaBalanca.Peso, 0),
                (r.DescontoMaxPercentual, r.ExigirSupervisorCancelarItem, r.SangriaMaxSemSupervisor, r.ModoEtiqueta, r.ValidadeValeDias));
            // 9 against 100 is over the 8.5 limit and needs a supervisor; exactly 8.5 does not, so
            // the limit itself is allowed.
            Assert.True(r.DescontoExigeSupervisor(9m, 100m));
            Assert.False(r.DescontoExigeSupervisor(8.5m, 100m));
            // With the supervisor-free withdrawal limit at 0, even a withdrawal of 1 needs a
            // supervisor.
            Assert.True(r.SangriaExigeSupervisor(1m));

            // A regra do cancelamento de item passa a pedir o supervisor ao caixa.
            var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
            using var db = Banco.Criar();
            // With ExigirSupervisorCancelarItem on, a cashier's level for cancelling an item
            // becomes AUTORIZAR.
            Assert.Equal(NivelPermissao.AUTORIZAR, Permissao.Nivel(db, caixa, Perm.VendaCancelarItem));
        }
        finally { Config.Salvar(antes); }
    }

    [Fact]
    public void Troca_da_propria_senha_exige_a_senha_atual()
    {
        var u = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        var usuarios = new UsuarioServico();
        // A wrong current password fails with this message. A too-short new password fails even
        // with the correct current one, "Senha@123".
        Assert.Equal("Senha atual incorreta.", Assert.Throws<RegraNegocioException>(() => usuarios.AlterarPropriaSenha(u.Id, "errada1", "Nova@456")).Message);
        Assert.Throws<RegraNegocioException>(() => usuarios.AlterarPropriaSenha(u.Id, "Senha@123", "123"));

        usuarios.AlterarPropriaSenha(u.Id, "Senha@123", "Nova@456");
        Assert.NotNull(usuarios.Autenticar(u.Login, "Nova@456", false));
        // After the change, the old password makes Autenticar throw instead of returning null.
        Assert.Throws<RegraNegocioException>(() => usuarios.Autenticar(u.Login, "Senha@123", false));
    }

    [Fact]
    public void Computador_renomeado_leva_o_nome_junto()
    {
        // A separate database, so the terminal list holds only the rows created here.
        var cs = BancoDeTeste.Novo("t1_terminal");
        // The portable config path is taken before switching databases and is deleted at the end.
        var portatil = Banco.ArquivoConfigPortatil;
        BancoDeTeste.EmOutroBanco(cs, () =>
        {
            // The new database is initialised and given a first administrator plus a cashier, whom
            // the rename check refuses.
            Banco.Inicializar();
            var usuarios = new UsuarioServico();
            var adm = usuarios.CriarPrimeiroAdministrador("dono", "Dono", "segredo1");
            var caixa = usuarios.Salvar(new Usuario { Login = "caixa1", Nome = "Caixa", Perfil = PerfilUsuario.Caixa }, "segredo1", adm.Id);
            var atual = Banco.Terminal;
            // Records the current computer as a terminal with a heartbeat.
            TerminalServico.Batimento(adm.Id);
            // The mobile computer setting holds the current name in upper case and is later
            // expected to follow the rename, so that match ignores case.
            Config.Salvar(new Dictionary<string, string?> { [ConfiguracaoServico.MobileComputador] = atual.ToUpperInvariant() });
            using (var c = new Npgsql.NpgsqlConnection(cs))
            {
                c.Open();
                // 'Ligado' has a heartbeat now and counts as in use, while 'Antigo' last beat a
                // day ago and counts as switched off.
                new Npgsql.NpgsqlCommand("""
                    INSERT INTO terminais (nome, ultimo_batimento, pendentes_informadas, pendentes_valor, diferenca_relogio_seg, preferencial, criado_em)
                    VALUES ('Ligado', now(), 0, 0, 0, false, now()), ('Antigo', now() - interval '1 day', 0, 0, 0, false, now())
                    """, c).ExecuteNonQuery();
            }

            // A configuração local vai para o arquivo portátil da pasta dos testes e volta no fim.
            var original = Banco.Config.Clonar();
            // The empty JSON object makes the portable file exist before the local config is saved
            // into it.
            File.WriteAllText(portatil, "{}");
            try
            {
                var cfg = original.Clonar();
                cfg.ConnectionString = cs;
                // The cloned config points at the test database before it is saved.
                Banco.SalvarConfig(cfg);

                // The cashier may not rename, a blank name is refused, and a name in use is
                // refused regardless of case.
                Assert.Throws<RegraNegocioException>(() => TerminalServico.Renomear("Novo", caixa.Id));
                Assert.Throws<RegraNegocioException>(() => TerminalServico.Renomear(" ", adm.Id));
                Assert.Contains("em uso agora", Assert.Throws<RegraNegocioException>(() => TerminalServico.Renomear("ligado", adm.Id)).Message);
                // 'antigo' in lower case still counts as another terminal's name, one that is
                // switched off.
                Assert.True(TerminalServico.NomeDeOutroDesligado("antigo"));
                // Taking over that name needs assumirNome; without it the rename is refused.
                Assert.Contains("já foi usado", Assert.Throws<RegraNegocioException>(() => TerminalServico.Renomear("Antigo", adm.Id)).Message);

                TerminalServico.Renomear("Antigo", adm.Id, assumirNome: true);
                // The new name reaches the running terminal, the portable file's TerminalId and
                // the mobile setting that held the old name in upper case.
                Assert.Equal("Antigo", Banco.Terminal);
                Assert.Equal("Antigo", JsonSerializer.Deserialize<ConfigLocal>(File.ReadAllText(portatil))!.TerminalId);
                Assert.Equal("Antigo", Config.Obter(ConfiguracaoServico.MobileComputador));
                // Only two terminals remain, so the old name is no longer listed beside Antigo.
                Assert.Equal(["Antigo", "Ligado"], TerminalServico.Listar().Select(t => t.Nome));
            }
            finally
            {
                // Restores the cloned original config and removes the portable file even if an
                // assertion failed.
                Banco.SalvarConfig(original);
                File.Delete(portatil);
            }
            // The restored config brings back the original terminal name.
            Assert.Equal(atual, Banco.Terminal);
        });
    }
}
