using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class BackupTestes
{
    [Fact]
    public void Exportar_e_restaurar_num_banco_novo_traz_as_linhas_e_mantem_a_licenca()
    {
        BancoDeTeste.Garantir();
        var p = LojaDeTeste.Produto("Vela", 4m, 2m, 7);
        Modulos.Recarregar();
        var licenca = Licencas.Atual;
        var pasta = Directory.CreateTempSubdirectory("prirefen-bak").FullName;
        var arquivo = new BackupServico().Exportar(pasta, LojaDeTeste.Admin);
        Assert.Equal("PrireFen", new BackupServico().LerManifesto(arquivo).Sistema);

        BancoDeTeste.EmOutroBanco(BancoDeTeste.Novo("prirefen_restauro"), () =>
        {
            Banco.Inicializar();
            var admin = new UsuarioServico().CriarPrimeiroAdministrador("admin2", "Outro Admin", "Senha@123", "Loja Nova");
            Modulos.Recarregar();
            Assert.NotEqual(licenca.CodigoInstalacao, Licencas.Atual.CodigoInstalacao);
            var seguranca = new BackupServico().Restaurar(arquivo, Path.Combine(pasta, "seguranca"), admin.Id);

            Assert.True(File.Exists(seguranca));
            using (var db = Banco.Criar())
            {
                var restaurado = db.Produtos.Single(x => x.Codigo == p.Codigo);
                Assert.Equal((p.Id, 7m), (restaurado.Id, restaurado.EstoqueAtual));
                Assert.Contains(db.Usuarios, u => u.Id == LojaDeTeste.Admin);
            }
            var agora = Licencas.Atual;
            Assert.Equal((licenca.Estado, licenca.CodigoInstalacao, licenca.Modulos.Count), (agora.Estado, agora.CodigoInstalacao, agora.Modulos.Count));
            // As sequências voltam depois do maior id: o próximo cadastro não colide.
            Assert.True(LojaDeTeste.Produto("Fósforo", 1m, 0.5m, 1).Id > p.Id);
        });
        Modulos.Recarregar();
    }

    [Fact]
    public void Backup_automatico_guarda_so_os_mais_novos_e_respeita_o_desligado()
    {
        BancoDeTeste.Garantir();
        var pasta = Directory.CreateTempSubdirectory("prirefen-auto").FullName;
        File.WriteAllText(Path.Combine(pasta, "meu" + BackupServico.Extensao), "");
        var cfg = new ConfigLocal { BackupPasta = pasta, BackupManter = 2 };
        var feitos = Enumerable.Range(0, 3).Select(_ => new BackupServico().Automatico(cfg)).ToList();

        Assert.Equal(feitos.Skip(1).Select(Path.GetFileName).Append("meu.scbak").Order(StringComparer.Ordinal),
            Directory.GetFiles(pasta).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(3, BackupServico.Listar(pasta).Count);
        Assert.Null(new BackupServico().Automatico(new ConfigLocal { BackupPasta = pasta, BackupAutomatico = false }));
    }

    [Fact]
    public void Restaurar_recusa_arquivo_que_nao_e_backup_e_usuario_que_nao_e_administrador()
    {
        BancoDeTeste.Garantir();
        var pasta = Directory.CreateTempSubdirectory("prirefen-rec").FullName;
        var falso = Path.Combine(pasta, "falso.scbak");
        System.IO.Compression.ZipFile.Open(falso, System.IO.Compression.ZipArchiveMode.Create).Dispose();
        Assert.Throws<RegraNegocioException>(() => new BackupServico().Restaurar(falso, pasta, LojaDeTeste.Admin));

        var arquivo = new BackupServico().Exportar(Path.Combine(pasta, "b.scbak"), LojaDeTeste.Admin);
        Assert.Throws<RegraNegocioException>(() => new BackupServico().Restaurar(arquivo, pasta, -1));
        Assert.Empty(Directory.GetFiles(pasta, "prirefen-*"));   // nenhum backup de segurança foi feito
    }
}
