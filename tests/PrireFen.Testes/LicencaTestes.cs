/*
 * Checks licensing and module switching against a real PostgreSQL test database. Each test drives
 * the licensing and module services, then reads or tampers with the `configuracoes` and
 * `log_auditoria` tables directly through two raw SQL helpers. This shows what the services store,
 * and how they react when those records are deleted or changed outside the program. `Modulos`
 * keeps the loaded license state, so the tests call `Modulos.Recarregar` after every direct edit
 * and in `finally`. That way later tests see the state of the shared database.
 */
using Npgsql;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using PrireFen.Dominio.Licenciamento;
using Xunit;

namespace PrireFen.Testes;

public class LicencaTestes
{
    // Uma chave no formato certo, mas que nenhuma chave pública confere.
    private const string Adulterada = "WC1-eyJpZCI6IkxJQy0xIn0.BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBA";

    /// <summary>
    /// Opens its own connection for each read, so it returns what is committed in the table, not
    /// what the services hold in memory. It gives null when the key has no row.
    /// </summary>
    private static string? Valor(string cs, string chave)
    {
        using var c = new NpgsqlConnection(cs);
        c.Open();
        using var cmd = new NpgsqlCommand("SELECT valor FROM configuracoes WHERE chave = @c", c);
        cmd.Parameters.AddWithValue("c", chave);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Each (name, value) tuple becomes a named parameter, so the SQL text must use the same names
    /// with `@`.
    /// </summary>
    private static void Executar(string cs, string sql, params (string, object)[] p)
    {
        using var c = new NpgsqlConnection(cs);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        foreach (var (n, v) in p) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void Banco_novo_fica_na_avaliacao_que_nao_recomeca_e_perde_com_o_registro_alterado()
    {
        var cs = BancoDeTeste.Novo("t1_avaliacao");
        try
        {
            // Runs on a freshly created database, so `Banco.Inicializar` starts from an empty
            // schema and the first load acts like a first install.
            BancoDeTeste.EmOutroBanco(cs, () =>
            {
                Banco.Inicializar();
                Modulos.Recarregar();
                var s = Modulos.Licenca;
                // A new install starts in the evaluation period with 30 days left, every module
                // included and no production key.
                Assert.Equal((EstadoLicenca.Avaliacao, 30, true, true), (s.Estado, s.DiasRestantes, s.TodosOsModulos, s.SemChaveDeProducao));
                Assert.Null(s.Licenca);
                Assert.True(CodigoInstalacao.TentarNormalizar(s.CodigoInstalacao, out _));
                Assert.All(Modulos.Todos, m => Assert.True(Modulos.Incluido(m.Chave)));
                Assert.NotNull(Valor(cs, Licencas.ChaveEstado));

                // O registro da instalação com a data mexida fora do programa perde a avaliação.
                var p = Valor(cs, Licencas.ChaveInstalacao)!.Split('|');
                // The installation record holds fields separated by `|`. Overwriting its third
                // field with a far-future date, while leaving the rest as it was, must make the
                // record fail its check and block the license.
                p[2] = "2099-01-01";
                Executar(cs, "UPDATE configuracoes SET valor = @v WHERE chave = @c", ("v", string.Join('|', p)), ("c", Licencas.ChaveInstalacao));
                Modulos.Recarregar();
                Assert.Equal(EstadoLicenca.Bloqueada, Modulos.Licenca.Estado);
                Assert.False(Modulos.Ativo(Modulos.Financeiro));

                // Apagado o registro de uma instalação de 20 dias atrás, o prazo continua contando dela.
                Executar(cs, "UPDATE log_auditoria SET criado_em = criado_em - interval '20 days' WHERE acao = @a", ("a", Licencas.AcaoInstalacaoRegistrada));
                Executar(cs, "DELETE FROM configuracoes WHERE chave IN ('licenca.instalacao', 'licenca.estado')");
                Modulos.Recarregar();
                // The audit entry for the original install is moved 20 days back and both records
                // are deleted. The period must still count from the audit entry, so 30 - 20 leaves
                // 10 days, not a fresh 30.
                Assert.Equal((EstadoLicenca.Avaliacao, 10), (Modulos.Licenca.Estado, Modulos.Licenca.DiasRestantes));
                // Re-creating the install yields a new installation code and an audit entry
                // marking the re-install.
                Assert.NotEqual(s.CodigoInstalacao, Modulos.Licenca.CodigoInstalacao);
                Assert.Contains(Auditoria.Listar(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)), l => l.Acao == Licencas.AcaoInstalacaoDeNovo);
            });
        }
        finally { Modulos.Recarregar(); }
    }

    [Fact]
    public void Modulo_desligado_fica_desligado_e_ligado_vale_na_avaliacao()
    {
        var cs = BancoDeTeste.Garantir();
        // The shared database is kept, so the current module list and segment are saved here and
        // written back in `finally`.
        var antes = (Valor(cs, Modulos.ChaveAtivos), Valor(cs, Modulos.ChaveSegmento));
        try
        {
            // The unknown name "inventado" is dropped, and only "financeiro" is stored.
            Modulos.Salvar([Modulos.Financeiro, "inventado"], "mercado", BancoDeTeste.Admin.Id);
            Assert.Equal("financeiro", Valor(cs, Modulos.ChaveAtivos));
            Assert.True(Modulos.Ativo(Modulos.Financeiro));
            Assert.False(Modulos.Ativo(Modulos.Posto));
            Assert.False(Modulos.Ligado(Modulos.Posto));
            Assert.Contains("desligado", Modulos.MensagemIndisponivel(Modulos.Posto));
            Assert.Contains(Modulos.Licenca.CodigoInstalacao, Licencas.MensagemModulo("Loja", "Posto", Modulos.Licenca));

            Modulos.Salvar([Modulos.Posto], "posto", BancoDeTeste.Admin.Id);
            Assert.True(Modulos.Ativo(Modulos.Posto));
            Assert.False(Modulos.Ativo(Modulos.Financeiro));

            Modulos.Salvar([], "outro", BancoDeTeste.Admin.Id);
            Assert.Empty(Modulos.Ativos);

            var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
            // Only the admin may change modules; the Caixa profile is refused.
            Assert.Throws<RegraNegocioException>(() => Modulos.Salvar([Modulos.Posto], "posto", caixa.Id));
        }
        finally
        {
            new ConfiguracaoServico().Salvar(new Dictionary<string, string?>
                { [Modulos.ChaveAtivos] = antes.Item1, [Modulos.ChaveSegmento] = antes.Item2 });
            Modulos.Recarregar();
        }
    }

    [Fact]
    public void Chave_adulterada_e_recusada_e_nada_muda()
    {
        var cs = BancoDeTeste.Garantir();
        // Syncing first makes sure all records exist, so the snapshot below is meaningful.
        Licencas.Sincronizar();
        string?[] Registros() => [Valor(cs, Licencas.ChaveInstalacao), Valor(cs, Licencas.ChaveLicenca), Valor(cs, Licencas.ChaveEstado)];
        var antes = Registros();

        // A tampered key is refused for the same reason whether it is only checked or installed.
        // An installation by a non-admin is refused before the key is looked at, and saving the
        // key through the generic configuration service is also blocked.
        Assert.Equal(MotivoLicenca.SemChaveDeProducao, Assert.Throws<LicencaInvalidaException>(() => Licencas.Conferir(Adulterada)).Motivo);
        Assert.Equal(MotivoLicenca.SemChaveDeProducao, Assert.Throws<LicencaInvalidaException>(() => Licencas.Instalar(Adulterada, BancoDeTeste.Admin.Id)).Motivo);
        var caixa = UsuariosTestes.Novo(PerfilUsuario.Caixa);
        Assert.Contains("Somente administradores", Assert.Throws<RegraNegocioException>(() => Licencas.Instalar(Adulterada, caixa.Id)).Message);
        Assert.Throws<RegraNegocioException>(() => new ConfiguracaoServico().Salvar(new Dictionary<string, string?> { [Licencas.ChaveLicenca] = Adulterada }));
        // Sem chave instalada, remover não grava nada.
        Assert.Equal(EstadoLicenca.Avaliacao, Licencas.Remover(BancoDeTeste.Admin.Id).Estado);

        // The arrays are compared element by element, so none of the three records may have
        // changed.
        Assert.Equal(antes, Registros());
        Assert.Null(antes[1]);
        Assert.Null(Modulos.Licenca.Licenca);
    }

    [Fact]
    public void Sincronizar_regrava_o_registro_de_estado_apagado_ou_alterado()
    {
        var cs = BancoDeTeste.Garantir();
        Licencas.Sincronizar();
        var estado = Valor(cs, Licencas.ChaveEstado);
        Assert.NotNull(estado);

        Executar(cs, "DELETE FROM configuracoes WHERE chave = @c", ("c", Licencas.ChaveEstado));
        Licencas.Sincronizar();
        Assert.Equal(estado, Valor(cs, Licencas.ChaveEstado));

        // The last character of the state record is swapped between 'A' and 'B', so the stored
        // value always differs from the original. Syncing must restore it exactly.
        Executar(cs, "UPDATE configuracoes SET valor = @v WHERE chave = @c", ("v", estado![..^1] + (estado[^1] == 'A' ? 'B' : 'A')), ("c", Licencas.ChaveEstado));
        Licencas.Sincronizar();
        Assert.Equal(estado, Valor(cs, Licencas.ChaveEstado));
        Assert.Equal(EstadoLicenca.Avaliacao, Modulos.Licenca.Estado);
    }
}
