using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dados;
using Xunit;

namespace PrireFen.Testes;

public class BancoTestes
{
    [Fact]
    public void Banco_novo_inicializado_tem_as_tabelas_do_modelo_e_a_trava_de_versao()
    {
        var cs = BancoDeTeste.Garantir();
        using var con = new NpgsqlConnection(cs);
        con.Open();
        var colunas = new HashSet<string>();
        using (var r = new NpgsqlCommand("SELECT table_name || '.' || column_name FROM information_schema.columns WHERE table_schema = current_schema()", con).ExecuteReader())
            while (r.Read()) colunas.Add(r.GetString(0));

        using var db = Banco.Criar();
        var faltam = new List<string>();
        foreach (var et in db.Model.GetEntityTypes())
        {
            var tabela = et.GetTableName();
            if (tabela is null) continue;
            var loja = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(tabela, et.GetSchema());
            foreach (var p in et.GetProperties())
                if (p.GetColumnName(loja) is { } coluna && !colunas.Contains(tabela + "." + coluna))
                    faltam.Add(tabela + "." + coluna);
        }
        Assert.Empty(faltam);

        // Os gatilhos da trava de versão ficam nas tabelas críticas.
        var semGatilho = new NpgsqlCommand("""
            SELECT count(*) FROM unnest(ARRAY['caixas','produtos','vendas','lancamentos_caixa','titulos','lmc_fechamentos']) t
             WHERE NOT EXISTS (SELECT 1 FROM pg_trigger g WHERE g.tgname = 'tg_exigir_versao' AND g.tgrelid = to_regclass(t))
            """, con).ExecuteScalar();
        Assert.Equal(0L, semGatilho);

        // Sem o protocolo do programa, gravar numa tabela travada é recusado.
        var antigo = new NpgsqlConnectionStringBuilder(cs) { Options = "" };
        using var velho = new NpgsqlConnection(antigo.ConnectionString);
        velho.Open();
        var erro = Assert.Throws<PostgresException>(() =>
            new NpgsqlCommand("UPDATE produtos SET nome = nome WHERE id < 0", velho).ExecuteNonQuery());
        Assert.Equal(ManutencaoBanco.ErroVersao, erro.SqlState);
    }

    [Fact]
    public void Segunda_inicializacao_nao_migra_nada()
    {
        BancoDeTeste.Garantir();
        var r = Banco.Inicializar();
        Assert.False(r.Migrou);
        using var db = Banco.Criar();
        Assert.Empty(db.Database.GetPendingMigrations());
    }

    [Fact]
    public void Teste_de_conexao_com_senha_errada_diz_o_motivo()
    {
        var b = new NpgsqlConnectionStringBuilder(BancoDeTeste.Garantir()) { Password = "senha-errada" };
        Assert.Equal("Usuário ou senha do banco incorretos.", Banco.TestarConexao(b.ConnectionString));
        Assert.Null(Banco.TestarConexao(BancoDeTeste.Garantir()));
    }

    [Fact]
    public void Vigia_marca_o_batimento_e_trava_a_gravacao_quando_o_banco_exige_programa_mais_novo()
    {
        var cs = BancoDeTeste.Garantir();
        using var cts = new CancellationTokenSource();
        var vigia = VigiaBanco.Iniciar(cts.Token, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200));
        Assert.NotNull(vigia);
        try
        {
            Assert.True(Esperar(() => BancoDeTeste.Escalar(
                $"SELECT 1 FROM terminais WHERE nome = '{Banco.Terminal}' AND ultimo_batimento > now() - interval '1 minute'") is not null));
            Assert.Equal(EstadoBanco.Normal, VigiaBanco.Estado);

            BancoDeTeste.Escalar("UPDATE configuracoes SET valor = '99.0' WHERE chave = 'schema.versao_minima_cliente' RETURNING 1");
            Assert.True(Esperar(() => VigiaBanco.Estado == EstadoBanco.ProgramaAntigo));
            using var db = Banco.Criar();
            Assert.Throws<PrireFen.Dominio.RegraNegocioException>(() => VigiaBanco.ExigirGravacao(db));
        }
        finally
        {
            cts.Cancel();
            vigia!.Join(TimeSpan.FromSeconds(10));
            BancoDeTeste.Escalar("UPDATE configuracoes SET valor = '0.8.0' WHERE chave = 'schema.versao_minima_cliente' RETURNING 1");
            Banco.Usar(cs);
        }
    }

    private static bool Esperar(Func<bool> condicao)
    {
        for (var fim = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < fim; Thread.Sleep(100))
            if (condicao()) return true;
        return false;
    }
}
