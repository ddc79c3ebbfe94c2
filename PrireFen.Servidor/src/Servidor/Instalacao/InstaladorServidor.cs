/*
 * Installs, repairs, updates and removes a PostgreSQL server that ships inside the installer
 * assembly, run either as a Windows service or as a plain pg_ctl process. Instalar calls
 * InstalarPassos, which runs these steps in order: check the machine, extract the package, create
 * or reuse a cluster, write the TLS certificate, postgresql.conf and pg_hba.conf, start the
 * server, set role passwords, create the application database and tables, open firewall ports and
 * save an EstadoServidor record. Each finished step pushes an undo action onto a shared stack,
 * which Instalar pops in reverse order if a later step throws. The maintenance methods work from
 * that saved EstadoServidor, and all progress text goes through Info to the optional IProgress.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using Npgsql;
using PrireFen.Dados;
using PrireFen.Dominio;
namespace PrireFen.Servidor.Instalacao;
/// <summary>
/// Holds only the edition and the progress sink, and every operation takes its paths from
/// OpcoesInstalacao or EstadoServidor, so one instance can serve several calls.
/// </summary>
public class InstaladorServidor
{
    /// <param name="edicao">Edição do servidor.</param>
    public InstaladorServidor(Edicao edicao, IProgress<string>? progresso = null)
    {
        Edicao = edicao;
        cl = progresso;
    }

    /// <summary>
    /// Uses Edicao.Atual, the same edition that the static helpers below fall back to when they get
    /// a null edicao.
    /// </summary>
    public InstaladorServidor(IProgress<string>? progresso = null) : this(Edicao.Atual, progresso) { }

    /// <summary>Edição instalada por este instalador.</summary>
    public Edicao Edicao { get; }

    private readonly IProgress<string>? cl;
    /// <summary>
    /// Null-conditional, so every progress message is dropped without error when no IProgress was
    /// given.
    /// </summary>
    private void Info(string msg) => cl?.Report(msg);

    // ---------------------------------------------------------------- versão / existência

    /// <summary>Versão do postgres.exe embutido no instalador (ex.: 18.5). Vem do arquivo pgsql.versao.txt do pacote.</summary>
    public static string VersaoEmbutida()
    {
        // A missing resource gives an empty string, which VersaoPrincipal turns into 0.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pgsql.versao.txt");
        // Only the first line is read and trimmed, so a trailing newline or extra lines in the
        // resource do not matter.
        return s == null ? "" : (new StreamReader(s).ReadLine()?.Trim() ?? "");
    }

    /// <summary>"18.5 (Ubuntu 18.5-1.pgdg22.04+1)" → 18. Zero se não reconhecer.</summary>
    public static int VersaoPrincipal(string versao)
        => int.TryParse((versao.Split(' ').LastOrDefault() ?? "").Split('.')[0], out var n) ? n : 0;

    /// <summary>Se já existe o serviço (ainda que parado).</summary>
    public static bool ServicoExiste(Edicao? edicao = null)
    {
        // ConsultaServico, when set, replaces the Service Control Manager lookup; if it is null or
        // returns null, the installed services are scanned with a case-insensitive name match.
        var nome = (edicao ?? Edicao.Atual).NomeServico;
        return Ferramentas.ConsultaServico?.Invoke(nome)
            ?? ServiceController.GetServices().Any(s => s.ServiceName.Equals(nome, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Versão principal do banco que a pasta já tem, ou null se estiver vazia.</summary>
    public static int? BancoExistente(string pastaDados)
    {
        // PostgreSQL writes PG_VERSION in every cluster with just its major version, e.g. "18", so
        // this file marks a cluster that already exists in the data subfolder.
        var versao = Path.Combine(pastaDados, "data", "PG_VERSION");
        try
        {
            // A missing file and unparseable content both give null, which callers read as no
            // existing database.
            return File.Exists(versao) && int.TryParse(File.ReadAllText(versao).Trim(), out var v) ? v : null;
        }
        catch (UnauthorizedAccessException)
        {
            // não temos permissão de ler (pasta protegida por uma instalação anterior,
            // ou por um usuário do serviço): é o lado seguro do aviso de "pasta existente"
            return -1;
        }
    }

    // ---------------------------------------------------------------- instalação

    /// <summary>Executa a instalação. Se alguma etapa falhar, o que foi feito até ali é desfeito (sem deixar serviço nem arquivos pela metade).</summary>
    public ResultadoInstalacao Instalar(OpcoesInstalacao o)
    {
        // cada etapa, quando termina, empilha a maneira de desfazê-la; se uma etapa falha, desfaz na ordem contrária
        var desfazer = new Stack<(string Descricao, Action Fazer)>();
        // InstalarPassos and LiberarFirewall push onto this stack as steps succeed; on success
        // InstalarPassos clears it before it returns, so nothing is undone.
        try { return InstalarPassos(o, desfazer); }
        catch (Exception ex)
        {
            Info("Ocorreu um erro. Desfazendo o que foi feito...");
            while (desfazer.Count > 0)
            {
                var (descricao, fazer) = desfazer.Pop();
                // Each undo runs in its own try, so one failing rollback is only reported and the
                // remaining ones still run.
                try { Info("  desfazendo: " + descricao); fazer(); }
                catch (Exception e2) { Info("  não foi possível desfazer \"" + descricao + "\": " + e2.Message); }
            }
            // A FalhaInstalacao is rethrown as it is; any other exception is wrapped with its
            // innermost message and kept as the inner exception.
            throw ex as FalhaInstalacao ?? new FalhaInstalacao(ex.GetBaseException().Message, ex);
        }
    }

    private ResultadoInstalacao InstalarPassos(OpcoesInstalacao o, Stack<(string Descricao, Action Fazer)> desfazer)
    {
        // Problems found after the undo stack is cleared go here and are returned in the result
        // rather than thrown.
        var avisos = new List<string>();

        Info("Verificando o computador...");
        // These checks run before any undo action is pushed, so failing here leaves nothing to
        // roll back.
        if (o.ComoServico && !Ferramentas.EhAdministrador())
            throw new FalhaInstalacao("Execute o instalador como Administrador.");
        // The existing-service check only matters when installing as a service; a plain-process
        // install may run alongside a registered service.
        if (o.ComoServico && ServicoExiste(Edicao))
            throw new FalhaInstalacao($"Já existe o serviço \"{Edicao.NomeServico}\" neste computador. Remova-o antes de instalar de novo.");
        if (!Ferramentas.VcRuntimeInstalado()) InstalarVcRuntime();
        if (Ferramentas.PortaEmUso(o.Porta)) throw new FalhaInstalacao($"A porta {o.Porta} já está sendo usada por outro programa. Escolha outra porta.");
        Ferramentas.ValidarPastaDados(o.PastaDados);

        // -1 (PG_VERSION not readable) also counts as an existing database, so the reuse rules
        // below apply to it as well.
        var bancoExistente = BancoExistente(o.PastaDados);
        var reaproveitando = bancoExistente is not null;
        if (reaproveitando && !o.ReaproveitarDados)
            throw new FalhaInstalacao($"A pasta já contém um banco de dados de uma instalação anterior:\n{o.PastaDados}\n\nMarque a opção para reaproveitar os dados, ou escolha outra pasta.");
        if (!reaproveitando && !Ferramentas.PastaVaziaOuInexistente(o.PastaDados))
            throw new FalhaInstalacao($"A pasta de dados já existe e não está vazia:\n{o.PastaDados}\n\nEscolha uma pasta vazia.");

        var pastaPg = Path.Combine(o.PastaProgramas, "pgsql");
        // A pgsql folder with neither a registered service nor saved state is taken as leftovers
        // of an interrupted install and deleted; if either is present, the folder belongs to a
        // working installation and installation stops.
        if (Directory.Exists(pastaPg) && !ServicoExiste(Edicao) && EstadoServidor.Ler(Edicao, o.ArquivoEstado) == null)
        {
            Info("Removendo arquivos de uma instalação anterior incompleta...");
            Directory.Delete(pastaPg, true);
        }
        else if (Directory.Exists(pastaPg))
            throw new FalhaInstalacao($"Já existe uma instalação em {pastaPg}. Remova antes de instalar de novo.");

        Info("Copiando os arquivos do banco de dados...");
        // Recorded before CreateDirectory, so the undo removes PastaProgramas only if this run
        // created it and it ends up empty.
        var criouProgramas = !Directory.Exists(o.PastaProgramas);
        Directory.CreateDirectory(o.PastaProgramas);
        // Pushed before extraction, so a partly extracted pgsql folder is also removed on
        // rollback.
        desfazer.Push(("arquivos do programa", () =>
        {
            if (Directory.Exists(pastaPg)) Directory.Delete(pastaPg, true);
            if (criouProgramas && Directory.Exists(o.PastaProgramas) && !Directory.EnumerateFileSystemEntries(o.PastaProgramas).Any())
                Directory.Delete(o.PastaProgramas);
        }));
        // Passing a null package path makes ExtrairPacote use the pgsql.zip embedded in the
        // assembly.
        ExtrairPacote(o.Pacote, pastaPg);
        var bin = Path.Combine(pastaPg, "bin");
        // The --version output is kept verbatim; it is stored later as VersaoPostgres and compared
        // by major version.
        var versao = Ferramentas.ExecutarOuFalhar(Path.Combine(bin, "postgres.exe"), ["--version"], "verificar o PostgreSQL").Saida;
        // -1 skips the comparison because the existing version is unknown. Example: PG_VERSION
        // "17" with bundled output ending in "18.5" gives 17 against 18 and stops before any
        // cluster file is changed.
        if (reaproveitando && bancoExistente != -1 && bancoExistente != VersaoPrincipal(versao))
            throw new FalhaInstalacao(
                $"Os dados existentes são do PostgreSQL {bancoExistente} e este instalador traz o {VersaoPrincipal(versao)}. " +
                $"Faça a migração pelo backup do {Edicao.Nome} (Relatórios > Backup) em vez de reaproveitar a pasta.");
        var cluster = Path.Combine(o.PastaDados, "data");
        var pgCtl = Path.Combine(bin, "pg_ctl.exe");

        // Both passwords are new on every run, so reusing a cluster always replaces the passwords
        // of postgres and prirefen.
        var senhaApp = Ferramentas.GerarSenha();
        var senhaPostgres = Ferramentas.GerarSenha();
        // The current user's SID is only needed for the service install, where the data folder
        // permissions are restricted.
        var sidAtual = o.ComoServico ? Ferramentas.SidUsuarioAtual() : null;

        // These are the three files that a reinstall over a reused cluster overwrites and backs up
        // first.
        var copiasOriginais = new[] { "postgresql.conf", "pg_hba.conf", "pg_ident.conf" };
        string? senhaSuper = null; // senha do superusuário guardada pelo initdb — só vale p/ banco novo
        if (!reaproveitando)
        {
            Info("Criando o banco de dados...");
            // Same pattern as criouProgramas: the undo deletes the whole data folder only if this
            // run created it, otherwise only the data subfolder made by initdb.
            var criouDados = !Directory.Exists(o.PastaDados);
            Directory.CreateDirectory(o.PastaDados);
            desfazer.Push(("pasta de dados", () =>
            {
                if (criouDados) Directory.Delete(o.PastaDados, true);
                else if (Directory.Exists(cluster)) Directory.Delete(cluster, true);
            }));
            // initdb rejeita a pasta se ela for aberta para GRAVAR por outros além do Administradores/Sistema.
            if (sidAtual is not null) Ferramentas.RestringirPasta(o.PastaDados, true, null, sidAtual);
            // Separate from senhaPostgres: initdb sets this one so the first connection can log
            // in, and the postgres role is then switched to senhaPostgres by ALTER ROLE.
            senhaSuper = Ferramentas.GerarSenha();
            Inicializar(bin, cluster, senhaSuper, o.PastaDados);
        }
        else
        {
            Info("Reaproveitando o banco de dados existente...");
            // MarcaConf is appended to postgresql.conf by GravarConfiguracao, so it identifies a
            // cluster that this installer configured before; any other cluster is refused.
            var jaEOCluster = File.Exists(Path.Combine(cluster, "postgresql.conf"))
                              && File.ReadAllText(Path.Combine(cluster, "postgresql.conf")).Contains(MarcaConf, StringComparison.Ordinal);
            if (!jaEOCluster)
                throw new FalhaInstalacao($"A pasta não parece ser de uma instalação do {Edicao.Nome}. Escolha outra pasta.");
            // Same restriction as for a new cluster, applied before the config files in it are
            // rewritten.
            if (sidAtual is not null) Ferramentas.RestringirPasta(o.PastaDados, true, null, sidAtual);
            // durante a reinstalação o acesso é liberado com o usuário do Windows (map=instalador); as regras definitivas vêm no fim
            foreach (var nome in copiasOriginais)
            {
                var orig = Path.Combine(cluster, nome);
                var copia = orig + ".antes-reinstalacao";
                // The copy is made only if none exists, so a backup left by an earlier interrupted
                // reinstall is kept instead of being replaced by files that run already changed.
                if (File.Exists(orig) && !File.Exists(copia)) File.Copy(orig, copia);
                // One undo per file; on rollback the backup overwrites whatever this run wrote.
                desfazer.Push(("restaurar " + nome, () => { if (File.Exists(copia)) File.Copy(copia, orig, true); }));
            }
            // Maps the Windows user running the installer to the postgres role under the map name
            // instalador, which the sspi line in HbaRecuperacao refers to.
            File.WriteAllText(Path.Combine(cluster, "pg_ident.conf"),
                "# Temporário (reinstalação do PrireFen)\n" +
                $"instalador  \"{Environment.UserName}@{Environment.UserDomainName}\"  postgres\n");
        }

        Info("Configurando acesso pela rede da loja...");
        // A cluster that already has server.crt and server.key keeps them; only a missing pair is
        // generated.
        GerarCertificado(cluster);
        GravarConfiguracao(cluster, o.Porta, somenteLocal: reaproveitando, naRede: Edicao.BancoNaRede);
        // For reuse, the only rule is the sspi entry for postgres, because the old passwords are
        // unknown.
        File.WriteAllText(Path.Combine(cluster, "pg_hba.conf"), reaproveitando ? HbaRecuperacao : HbaPara(Edicao));

        if (o.ComoServico)
        {
            Info("Protegendo a pasta de dados (somente administradores e o serviço do banco)...");
            Ferramentas.RestringirPasta(o.PastaDados, true, sidAtual, null);
        }

        if (o.ComoServico)
        {
            Info($"Registrando o serviço do Windows \"{Edicao.NomeServico}\"...");
            // With reuse, the service is registered for manual start so that it does not come up
            // automatically while the recovery rule is in place; automatic start is set once
            // security is back.
            RegistrarServico(pgCtl, cluster, inicioAutomatico: !reaproveitando);
            desfazer.Push(("serviço do Windows", () => RemoverServico(pgCtl)));
        }
        else
        {
            // The stop action is pushed before the start, so a start that fails partway is still
            // stopped on rollback.
            desfazer.Push(("processo do banco", () => Ferramentas.Executar(pgCtl, ["stop", "-D", cluster, "-m", "fast", "-w"])));
        }
        Iniciar(o.ComoServico, pgCtl, cluster, o.PastaDados);

        var senhaSuperAtual = reaproveitando ? null : senhaSuper; // senha informada ao initdb; na reinstalação a entrada é pelo usuário do Windows
        // Password is null on reuse because the sspi rule authenticates by the Windows account
        // instead.
        var csPostgres = new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1",
            Port = o.Porta,
            Username = "postgres",
            Database = "postgres",
            Timeout = 10,
            Password = senhaSuperAtual
        }.ConnectionString;
        // The server may accept TCP connections only a while after pg_ctl or the service reports
        // it started, so connections are retried before any SQL is sent.
        AguardarBanco(csPostgres, cluster);

        Info(reaproveitando ? "Gerando novas senhas para o banco existente..."
                            : $"Criando o usuário e o banco do {Edicao.Nome}...");
        using (var con = new NpgsqlConnection(Banco.ComProtocolo(csPostgres)))
        {
            con.Open();
            // Utility commands such as ALTER ROLE take no bind parameters, so the password is
            // written as a SQL literal with single quotes doubled.
            Sql(con, "ALTER ROLE postgres PASSWORD '" + senhaPostgres.Replace("'", "''") + "'"); // o usuário "postgres" é uma conta interna; o software conecta como "prirefen"
            // The role is altered when it exists, so a reused cluster keeps its prirefen role and
            // objects and just gets the new password and the same restricted attributes.
            var existeRole = Escalar(con, "SELECT 1 FROM pg_roles WHERE rolname = 'prirefen'") != null;
            Sql(con, existeRole
                ? "ALTER ROLE prirefen LOGIN PASSWORD '" + senhaApp.Replace("'", "''") + "' NOSUPERUSER NOCREATEDB NOCREATEROLE"
                : "CREATE ROLE prirefen LOGIN PASSWORD '" + senhaApp.Replace("'", "''") + "' NOSUPERUSER NOCREATEDB NOCREATEROLE");
            var existeBanco = Escalar(con, "SELECT 1 FROM pg_database WHERE datname = 'prirefen'") != null;
            if (!existeBanco)
                Sql(con, "CREATE DATABASE prirefen OWNER prirefen TEMPLATE template0 ENCODING 'UTF8'");
            // After these three statements, PUBLIC can connect to neither database; prirefen can
            // connect only to its own database, and postgres keeps access as superuser.
            Sql(con, "REVOKE ALL ON DATABASE prirefen FROM PUBLIC");
            Sql(con, "GRANT CONNECT, TEMPORARY ON DATABASE prirefen TO prirefen");
            Sql(con, "REVOKE CONNECT ON DATABASE postgres FROM PUBLIC");
        }

        // banco reaproveitado: as senhas já foram trocadas pela entrada do Windows → reativa a segurança e reconecta com a senha nova
        if (reaproveitando)
        {
            Info("Reativando a segurança do banco...");
            // Replaces the sspi recovery rule with the regular rules for this edition.
            File.WriteAllText(Path.Combine(cluster, "pg_hba.conf"), HbaPara(Edicao));
            // restaura o pg_ident que a instalação anterior tinha, se houver; do contrário fica vazio
            var identAnt = Path.Combine(cluster, "pg_ident.conf.antes-reinstalacao");
            // Reads the backup made before this reinstall; without one, pg_ident.conf ends up
            // empty.
            File.WriteAllText(Path.Combine(cluster, "pg_ident.conf"), File.Exists(identAnt) ? File.ReadAllText(identAnt) : "");
            GravarConfiguracao(cluster, o.Porta, somenteLocal: false, naRede: Edicao.BancoNaRede);
            // A restart, not a reload, because listen_addresses changes only take effect when the
            // server starts.
            Reiniciar(o.ComoServico, pgCtl, cluster, o.PastaDados);
            // The sspi rule is gone, so this connection must use the postgres password set a
            // moment ago.
            csPostgres = new NpgsqlConnectionStringBuilder(csPostgres) { Password = senhaPostgres }.ConnectionString;
            AguardarBanco(csPostgres, cluster);
            // o serviço foi registrado com início manual durante a reinstalação
            if (o.ComoServico) { Ferramentas.InicioAutomatico(Edicao.NomeServico); Ferramentas.ConfigurarRecuperacaoServico(Edicao.NomeServico); }
            // as cópias .antes-reinstalacao não são mais necessárias
            foreach (var nome in copiasOriginais)
                File.Delete(Path.Combine(cluster, nome + ".antes-reinstalacao"));
        }

        // Configura o acesso do software
        var cfg = new ConfigLocal { Host = "localhost", Porta = o.Porta, Banco = "prirefen", Usuario = "prirefen" };
        cfg.Senha = senhaApp;

        // Cria as tabelas
        Info("Criando/atualizando as tabelas do sistema...");
        // Points the shared Banco access at the new prirefen login before the tables are created
        // through it.
        Banco.Usar(cfg.MontarConnectionString());
        try
        {
            // Backup is non-null only when Inicializar backed up an existing database before
            // updating it.
            var relatorio = Banco.Inicializar(cl, o.ConfirmarAtualizacao);
            if (relatorio.Backup != null) Info("Backup feito antes de atualizar: " + relatorio.Backup);
        }
        finally { VigiaBanco.SoltarUso(); }

        // Firewall
        var (firewallBanco, firewallMobile) = LiberarFirewall(o, desfazer);

        // Salva as informações desta máquina
        var estado = new EstadoServidor
        {
            VersaoPostgres = versao,
            PastaProgramas = o.PastaProgramas,
            PastaDados = o.PastaDados,
            Porta = o.Porta,
            ComoServico = o.ComoServico,
            FirewallBanco = firewallBanco,
            PortaFirewallMobile = firewallMobile,
            SenhaApp = senhaApp
        };
        Info("Salvando a configuração...");
        // Saved last; the pgsql-folder check at the start of InstalarPassos treats a folder
        // without this state and without a service as an incomplete install.
        estado.Salvar(Edicao, o.ArquivoEstado);
        desfazer.Push(("registro da instalação", () => EstadoServidor.Apagar(Edicao, o.ArquivoEstado)));

        desfazer.Clear(); // instalado com sucesso: daqui em diante não desfaz mais nada

        // Configura a máquina atual
        if (o.ConfigurarEsteComputador)
        {
            // A failure here only adds a warning, since the undo stack is already cleared and the
            // server itself is installed.
            try { ConfigurarCliente(cfg); }
            catch (Exception e) { avisos.Add($"Não foi possível configurar o {Edicao.Nome} deste computador automaticamente ({e.Message}" + (Edicao.BancoNaRede ? "). Use \"Salvar arquivo de conexão\" e importe na tela de conexão do " + Edicao.Nome + "." : "). Use Consertar na manutenção.")); }
        }

        Info("Pronto! Servidor instalado.");
        // The result carries the saved state, the local network IPs and the app password, so they
        // can be shown to the user.
        return new ResultadoInstalacao(estado, Ferramentas.IpsRedeLocal(), senhaApp, avisos);
    }

    /// <summary>Libera no Firewall do Windows (somente rede local). Devolve se alguma regra foi criada e qual porta foi liberada para o aplicativo do celular.</summary>
    public (bool FirewallBanco, int? PortaMobile) LiberarFirewall(OpcoesInstalacao o, Stack<(string Descricao, Action Fazer)>? desfazer = null)
    {
        var firewall = false;
        var regraBanco = Edicao.RegraFirewallBanco;
        // Only editions that define a database firewall rule open the port, and only when the user
        // asked for it.
        if (regraBanco is not null && o.LiberarFirewall)
        {
            Info($"Liberando a porta {o.Porta} no Firewall do Windows (somente rede local)...");
            Ferramentas.LiberarFirewall(regraBanco, o.Porta);
            desfazer?.Push(("regra do firewall (banco)", () => Ferramentas.RemoverFirewall(regraBanco)));
            firewall = true;
        }

        int? portaMobile = null;
        if (o.PortaMobile is int pm)
        {
            // Example: pm 5000 and PortasMobile 3 give pmFim 5002; PortasMobile 0 or negative
            // becomes 1 through Math.Max, giving the single port 5000.
            var pmFim = pm + Math.Max(1, Edicao.PortasMobile) - 1; // uma faixa de portas, se o aplicativo do celular precisar de mais que uma conexão
            Info(pmFim > pm ? $"Liberando as portas {pm} a {pmFim} do acesso pelo celular (somente rede local)..."
                            : $"Liberando a porta {pm} do acesso pelo celular (somente rede local)...");
            Ferramentas.LiberarFirewall(Edicao.RegraFirewallMobile, pm, pmFim);
            desfazer?.Push(("regra do firewall (celular)", () => Ferramentas.RemoverFirewall(Edicao.RegraFirewallMobile)));
            portaMobile = pm;
        }
        // PortaMobile is the first port of the range, or null when no mobile port was requested.
        return (firewall, portaMobile);
    }

    // ---------------------------------------------------------------- etapas

    private void Inicializar(string bin, string cluster, string senhaSuper, string pastaDados)
    {
        // senha num arquivo temporário dentro da pasta que protegemos depois (somente administradores + serviço); nunca na linha de comando
        var pwfile = Path.Combine(pastaDados, ".pw-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The file exists only around the initdb calls: the finally block deletes it even when
            // initdb fails.
            File.WriteAllText(pwfile, senhaSuper);
            // Arguments shared by both attempts; only the locale options differ between the ICU
            // try and the fallback.
            string[] padrao = ["-D", cluster, "-U", "postgres", "--pwfile", pwfile, "-A", "scram-sha-256", "-E", "UTF8", "--no-instructions"];
            // The first attempt uses ICU collation for pt-BR, with up to five minutes for initdb.
            var r = Ferramentas.Executar(Path.Combine(bin, "initdb.exe"), [.. padrao, "--locale-provider=icu", "--icu-locale=pt-BR", "--locale=C"], TimeSpan.FromMinutes(5));
            // Exit code 0 means the cluster is ready and the fallback below is skipped.
            if (r.Codigo == 0) return;
            // Any output that mentions "ICU" or "locale", in any case, counts as a locale problem
            // and triggers the fallback; every other failure aborts with up to 1500 characters of
            // initdb output.
            bool ehIcu = r.Saida.Contains("ICU", StringComparison.OrdinalIgnoreCase) || r.Saida.Contains("locale", StringComparison.OrdinalIgnoreCase);
            if (!ehIcu) throw new FalhaInstalacao($"Falha ao inicializar o banco de dados (código {r.Codigo}).\n\n{Ferramentas.Resumir(r.Saida, 1500)}");
            Info("  (ordenação ICU indisponível, usando a embutida)");
            // uma tentativa de initdb que termina falhando ainda pode ter começado a montar o cluster
            if (Directory.Exists(cluster)) Directory.Delete(cluster, true);
            // Second attempt with the builtin C.UTF-8 locale; if it fails too, ExecutarOuFalhar
            // throws and the finally block still removes the password file.
            Ferramentas.ExecutarOuFalhar(Path.Combine(bin, "initdb.exe"),
                [.. padrao, "--locale-provider=builtin", "--builtin-locale=C.UTF-8", "--locale=C"],
                "inicializar o banco de dados", TimeSpan.FromMinutes(5));
        }
        finally { if (File.Exists(pwfile)) File.Delete(pwfile); }
    }

    // pg_hba.conf de uso normal: só o que é preciso, e aqui amarrado ao endereço e ao nome; cada host só pode conectar
    // no banco da loja e com o usuário da loja (o do superusuário, só pelo próprio computador)
    internal const string HbaSoEsteComputador =
        "# Gerado pelo instalador. Banco só neste computador.\n" +
        "# TYPE  DATABASE      USER          ADDRESS        METHOD\n" +
        "host    all           postgres      127.0.0.1/32   scram-sha-256\n" +
        "host    all           postgres      ::1/128        scram-sha-256\n" +
        "host    prirefen  prirefen  127.0.0.1/32   scram-sha-256\n" +
        "host    prirefen  prirefen  ::1/128        scram-sha-256\n";

    /// <summary>
    /// Adds network access for prirefen only: samenet matches any subnet the server is directly
    /// attached to and fe80::/10 covers IPv6 link-local addresses, while postgres stays limited to
    /// loopback. All lines are host entries with scram-sha-256.
    /// </summary>
    internal const string HbaSeguro =
        "# Gerado pelo instalador do PrireFen.\n" +
        "# TYPE  DATABASE      USER          ADDRESS        METHOD\n" +
        "host    all           postgres      127.0.0.1/32   scram-sha-256\n" +
        "host    all           postgres      ::1/128        scram-sha-256\n" +
        "host    prirefen  prirefen  127.0.0.1/32   scram-sha-256\n" +
        "host    prirefen  prirefen  ::1/128        scram-sha-256\n" +
        "host    prirefen  prirefen  samenet        scram-sha-256\n" +
        "host    prirefen  prirefen  fe80::/10      scram-sha-256\n";

    /// <summary>
    /// Editions whose database is not on the network get the loopback-only rules.
    /// </summary>
    private static string HbaPara(Edicao edicao) => edicao.BancoNaRede ? HbaSeguro : HbaSoEsteComputador;

    // enquanto o banco se reorganiza (reinstalação sobre um banco que sobreviveu) a conexão entra pelo usuário do Windows,
    // com o mapa instalador→postgres criado em pg_ident.conf. Conexão local, e só este usuário, pois é o que instala
    private const string HbaRecuperacao =
        "# Temporário (reinstalação do PrireFen). Será substituído em seguida.\n" +
        "host    all           postgres      127.0.0.1/32   sspi  map=instalador  include_realm=1  compat_realm=1\n";

    /// <summary>
    /// Everything from this line to the end of postgresql.conf belongs to the installer and is
    /// rewritten on every configuration.
    /// </summary>
    private const string MarcaConf = "# ---- PrireFen ----";

    /// <summary>
    /// Must be called with a cluster whose postgresql.conf exists; it reads and rewrites that file
    /// in place.
    /// </summary>
    private static void GravarConfiguracao(string cluster, int porta, bool somenteLocal, bool naRede)
    {
        var conf = Path.Combine(cluster, "postgresql.conf");
        var txt = File.ReadAllText(conf);
        // Cutting at the marker makes repeated calls replace the installer block instead of
        // appending it again.
        var i = txt.IndexOf(MarcaConf, StringComparison.Ordinal);
        if (i >= 0) txt = txt[..i];
        txt = txt.TrimEnd() + Environment.NewLine + Environment.NewLine + $$"""
        {{MarcaConf}}
        listen_addresses = '{{(somenteLocal ? "127.0.0.1" : naRede ? "*" : "localhost")}}'
        port = {{porta}}
        password_encryption = 'scram-sha-256'
        max_connections = 200
        ssl = on
        ssl_cert_file = 'server.crt'
        ssl_key_file = 'server.key'
        ssl_min_protocol_version = 'TLSv1.2'
        logging_collector = on
        log_directory = 'log'
        log_filename = 'postgresql-%a.log'
        log_truncate_on_rotation = on
        log_rotation_age = 1d
        log_rotation_size = 0

        """;
        File.WriteAllText(conf, txt);
    }

    private void GerarCertificado(string cluster)
    {
        var crt = Path.Combine(cluster, "server.crt");
        var key = Path.Combine(cluster, "server.key");
        // Both files must exist to skip generation; if only one is present, both are written
        // again.
        if (File.Exists(crt) && File.Exists(key)) return;

        using var rsa = RSA.Create(2048);
        // Self-signed RSA 2048 certificate signed with SHA-256, named after the machine and the
        // edition.
        var req = new CertificateRequest($"CN={Environment.MachineName} ({Edicao.Nome})", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());

        // Valid from one day ago, so a client whose clock is slightly behind still accepts it, and
        // for 20 years.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
        File.WriteAllText(crt, cert.ExportCertificatePem());
        // The private key is written as unencrypted PKCS#8 PEM, since the server reads
        // ssl_key_file at start-up without asking for a passphrase.
        File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// "-S auto" or "demand" sets the start type; "-w -t 300" lets pg_ctl wait up to 300 seconds on
    /// service operations.
    /// </summary>
    internal void RegistrarServico(string pgCtl, string cluster, bool inicioAutomatico = true)
    {
        // o serviço roda como NetworkService; com início automático, sobe sozinho quando o computador liga
        Ferramentas.ExecutarOuFalhar(pgCtl,
            ["register", "-N", Edicao.NomeServico, "-D", cluster, "-S", inicioAutomatico ? "auto" : "demand", "-U", @"NT AUTHORITY\NetworkService", "-w", "-t", "300"],
            "registrar o serviço do banco de dados");
        // Recovery actions are set only for automatic start; the reuse path sets them later when
        // it switches to automatic.
        if (inicioAutomatico) Ferramentas.ConfigurarRecuperacaoServico(Edicao.NomeServico);
    }

    private void RemoverServico(string pgCtl)
    {
        // se o pg_ctl não conseguir remover o registro, o serviço é excluído diretamente
        try { PararServico(TimeSpan.FromSeconds(60), Edicao); } catch { }
        // pg_ctl unregister runs only when pg_ctl.exe is still on disk; if the service is still
        // listed afterwards, it is deleted directly.
        if (File.Exists(pgCtl)) Ferramentas.Executar(pgCtl, ["unregister", "-N", Edicao.NomeServico]);
        if (ServicoExiste(Edicao)) Ferramentas.ExcluirServico(Edicao.NomeServico);
    }

    private void Iniciar(bool comoServico, string pgCtl, string cluster, string pastaDados)
    {
        Info("Iniciando o banco de dados...");
        try
        {
            if (comoServico)
            {
                using var sc = new ServiceController(Edicao.NomeServico);
                // Refresh makes the status below the current one instead of a cached value.
                sc.Refresh();
                if (sc.Status != ServiceControllerStatus.Running) sc.Start();
                // Waits for Running even when the service was already running, in which case it
                // returns at once.
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120));
            }
            else Ferramentas.ExecutarOuFalhar(pgCtl, ["start", "-D", cluster, "-l", Path.Combine(pastaDados, "inicio.log"), "-w", "-t", "120"], "iniciar o banco de dados", TimeSpan.FromSeconds(150));
        }
        catch (Exception ex) { throw new FalhaInstalacao("O banco de dados não conseguiu iniciar." + Diagnostico(cluster, pastaDados, ex), ex); }
    }

    private void Reiniciar(bool comoServico, string pgCtl, string cluster, string pastaDados)
    {
        // The stop uses a 90-second limit for the service; for a plain process a failed stop is
        // not checked before Iniciar.
        if (comoServico) PararServico(TimeSpan.FromSeconds(90), Edicao);
        else Ferramentas.Executar(pgCtl, ["stop", "-D", cluster, "-m", "fast", "-w"]);
        Iniciar(comoServico, pgCtl, cluster, pastaDados);
    }

    private static string Diagnostico(string cluster, string pastaDados, Exception? ex)
    {
        // Prefers the last 15 lines of the server log; when that gives nothing, the last 15 lines
        // of inicio.log are used, and a read error leaves the log empty.
        var log = Ferramentas.UltimoLog(cluster, 15);
        if (log.Length == 0 && File.Exists(Path.Combine(pastaDados, "inicio.log")))
            try { log = string.Join(Environment.NewLine, File.ReadLines(Path.Combine(pastaDados, "inicio.log")).TakeLast(15)); } catch { }
        // With neither log available, the text points to the Windows event log instead.
        return (ex == null ? "" : "\n\n" + ex.GetBaseException().Message) +
               (log.Length > 0 ? "\n\nÚltimas linhas do log do PostgreSQL:\n" + log
                               : "\n\nVeja também o Visualizador de Eventos do Windows (Logs do Windows > Aplicativo, origem \"PostgreSQL\").");
    }

    private void AguardarBanco(string cs, string cluster)
    {
        Info("Aguardando o banco ficar pronto...");
        string ultimo = "";
        // Up to 60 attempts, each followed by a one-second pause on failure; each attempt can also
        // wait for the connection timeout, so the total time can exceed 60 seconds.
        for (var i = 0; i < 60; i++)
        {
            try { using var c = new NpgsqlConnection(Banco.ComProtocolo(cs)); c.Open(); return; }
            catch (Exception ex) { ultimo = ex.Message; Thread.Sleep(1000); }
        }
        // The cluster is the data subfolder of the data folder, so its parent directory is the
        // data folder where inicio.log is kept.
        throw new FalhaInstalacao("O banco de dados não respondeu a tempo.\n\n" + ultimo + Diagnostico(cluster, Path.GetDirectoryName(cluster)!, null));
    }

    private static void Sql(NpgsqlConnection con, string sql) { using var c = new NpgsqlCommand(sql, con); c.ExecuteNonQuery(); }
    /// <summary>
    /// ExecuteScalar returns null when the query gives no row, which the callers use as an
    /// existence test.
    /// </summary>
    private static object? Escalar(NpgsqlConnection con, string sql) { using var c = new NpgsqlCommand(sql, con); return c.ExecuteScalar(); }

    internal void ConfigurarCliente(ConfigLocal cfg, string? arquivoTeste = null)
    {
        // caminho explícito (teste): caso contrário, o da edição deste instalador
        var arq = arquivoTeste ?? Banco.ArquivoConfigMaquinaDe(Edicao);
        Directory.CreateDirectory(Path.GetDirectoryName(arq)!);

        // este computador pode já se conectar a outro servidor: troca só este, o resto guarda
        try
        {
            if (File.Exists(arq))
            {
                // The previous file is saved as .bak, replacing any .bak from an earlier call.
                File.Copy(arq, arq + ".bak", true);
                // Only connection fields are copied into the existing config, so the other
                // settings in that file are kept; ConnectionString is set to null so a full string
                // saved earlier is not written back.
                if (JsonSerializer.Deserialize<ConfigLocal>(File.ReadAllText(arq)) is { } atual)
                {
                    atual.Host = cfg.Host;
                    atual.Porta = cfg.Porta;
                    atual.Banco = cfg.Banco;
                    atual.Usuario = cfg.Usuario;
                    atual.SenhaProtegida = cfg.SenhaProtegida;
                    atual.ConnectionString = null;
                    cfg = atual;
                }
            }
        }
        catch { }

        // Indented JSON from the ConfigLocal object, after the merge above if it succeeded.
        File.WriteAllText(arq, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
        Ferramentas.Executar(Path.Combine(Environment.SystemDirectory, "icacls.exe"), [arq, "/grant", "*S-1-5-32-545:M"]); // usuários comuns podem ler e gravar
    }

    private static void ExtrairPacote(string? pacote, string destino)
    {
        // A given path is read from disk; otherwise the embedded pgsql.zip is used, and its
        // absence stops the install.
        Stream origem = pacote != null
            ? File.OpenRead(pacote)
            : Assembly.GetExecutingAssembly().GetManifestResourceStream("pgsql.zip")
              ?? throw new FalhaInstalacao("O pacote do PostgreSQL não está embutido neste instalador.");

        using var fonte = origem;
        using var zip = new System.IO.Compression.ZipArchive(fonte, System.IO.Compression.ZipArchiveMode.Read);
        // The trailing separator makes the check below require a real subfolder: with destino
        // C:\P\pgsql, an entry resolving to C:\P\pgsql2\x does not pass.
        var raiz = Path.GetFullPath(destino) + Path.DirectorySeparatorChar;
        foreach (var e in zip.Entries)
        {
            // GetFullPath resolves ".." parts, so an entry such as "../x" resolves outside destino
            // and is rejected.
            var alvo = Path.GetFullPath(Path.Combine(destino, e.FullName));
            if (!alvo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new FalhaInstalacao("Pacote do PostgreSQL inválido (caminho suspeito).");
            // Zip entries whose names end in '/' are directories.
            if (e.FullName.EndsWith('/'))
                Directory.CreateDirectory(alvo);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(alvo)!);
                // overwrite is false, so an existing file or a duplicate entry makes extraction
                // throw.
                e.ExtractToFile(alvo, overwrite: false);
            }
        }
    }

    private void InstalarVcRuntime()
    {
        const string urlOficial = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
        // Without an embedded vcredist.exe, the install stops with instructions to install the
        // runtime manually.
        using var origem = Assembly.GetExecutingAssembly().GetManifestResourceStream("vcredist.exe")
            ?? throw new FalhaInstalacao("Este computador não tem o \"Microsoft Visual C++ 2015-2022 (x64)\", necessário para o banco de dados.\n\n" +
                                         $"Baixe e instale pelo site oficial da Microsoft:\n{urlOficial}\n\nDepois, execute este instalador de novo.");

        // A new folder per run, so two runs do not collide; the finally block deletes it and
        // ignores errors.
        var pasta = Path.Combine(Path.GetTempPath(), "PrireFen-vc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        var arquivo = Path.Combine(pasta, "VC_redist.x64.exe");
        try
        {
            using (var fs = File.Create(arquivo))
                origem.CopyTo(fs);

            Info("Instalando o Microsoft Visual C++ 2015-2022 (x64)...");
            var r = Ferramentas.Executar(arquivo, ["/install", "/quiet", "/norestart"], TimeSpan.FromMinutes(10));
            // 0 = ok; 1638 = já há outra versão (não atualiza); 3010 = ok, exige reiniciar. Em todos os casos confiro a chave depois.
            bool ok = r.Codigo is 0 or 1638 or 3010;
            // Install is treated as failed unless the exit code is accepted and the runtime check
            // also passes afterwards.
            if (!ok || !Ferramentas.VcRuntimeInstalado())
                throw new FalhaInstalacao($"Não foi possível instalar o Visual C++ (código {r.Codigo}).\n\n" +
                                          $"Instale manualmente pelo site oficial da Microsoft:\n{urlOficial}");
        }
        finally { try { Directory.Delete(pasta, true); } catch { } }
    }

    // ---------------------------------------------------------------- serviço / manutenção

    public static ServiceControllerStatus? StatusServico(Edicao? edicao = null)
    {
        // Null means the service is not registered.
        if (!ServicoExiste(edicao)) return null;
        using var sc = new ServiceController((edicao ?? Edicao.Atual).NomeServico);
        return sc.Status;
    }

    public static void IniciarServico(Edicao? edicao = null)
    {
        // Unlike StatusServico and PararServico, this does not check that the service exists
        // first.
        using var sc = new ServiceController((edicao ?? Edicao.Atual).NomeServico);
        if (sc.Status != ServiceControllerStatus.Running) { sc.Start(); sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120)); }
    }

    public static void PararServico(TimeSpan? limite = null, Edicao? edicao = null)
    {
        if (!ServicoExiste(edicao)) return;
        using var sc = new ServiceController((edicao ?? Edicao.Atual).NomeServico);
        // Returns at once when the service does not exist or is already stopped.
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        if (sc.CanStop) sc.Stop();
        // The wait runs even when CanStop is false; WaitForStatus throws a timeout exception when
        // the state is not reached within limite, or 90 seconds when limite is null.
        sc.WaitForStatus(ServiceControllerStatus.Stopped, limite ?? TimeSpan.FromSeconds(90));
    }

    /// <summary>Remove o serviço do banco sem depender do motor estar funcionando (para consertar uma instalação).</summary>
    public static void RemoverServicoOrfao(Edicao? edicao = null)
    {
        // The stop is best effort: any error is ignored and the service is deleted anyway.
        try { PararServico(TimeSpan.FromSeconds(60), edicao); } catch { }
        Ferramentas.ExcluirServico((edicao ?? Edicao.Atual).NomeServico);
    }

    /// <summary>Reinstala o serviço do Windows apontando para a pasta de dados, sem apagar nada.</summary>
    public void RepararServico(EstadoServidor e)
    {
        var pgCtl = Path.Combine(e.BinPostgres, "pg_ctl.exe");
        // The pgsql folder must still be present, because the service runs the pg_ctl.exe from
        // that folder.
        if (!File.Exists(pgCtl)) throw new FalhaInstalacao("Os arquivos do PostgreSQL não estão mais em " + e.PastaPgsql + ". Remova e instale de novo.");
        if (!ServicoExiste(Edicao))
        {
            Info("Registrando o serviço novamente...");
            // Registered with automatic start and recovery, as in a new install.
            RegistrarServico(pgCtl, e.PastaCluster);
        }
        // Called whether or not the service was registered again; Iniciar starts it only if it is
        // not running.
        Iniciar(comoServico: true, pgCtl, e.PastaCluster, e.PastaDados);
        Info("Serviço funcionando.");
    }

    /// <summary>Troca os arquivos do banco por uma versão nova da mesma versão principal (ex.: 18.5 → 18.6).</summary>
    public void Atualizar(EstadoServidor e, string? arquivoEstado = null)
    {
        var novaVersao = VersaoEmbutida();
        // Example: 18.5 to 18.6 gives 18 against 18 and goes ahead; 17.x to 18.x is refused, since
        // the data files would need migration.
        if (VersaoPrincipal(novaVersao) != VersaoPrincipal(e.VersaoPostgres))
            throw new FalhaInstalacao($"A atualização automática só funciona dentro da mesma versão principal ({e.VersaoPostgres} → {novaVersao}). " +
                                      "Para mudar de versão principal, use backup e restauração.");

        var antigo = e.PastaPgsql + ".antigo";
        if (!Directory.Exists(e.PastaPgsql) && Directory.Exists(antigo)) Directory.Move(antigo, e.PastaPgsql); // uma atualização anterior foi interrompida aqui: devolve a versão que funcionava
        // A leftover .antigo folder next to a present current folder is deleted before the new
        // move.
        if (Directory.Exists(antigo)) Directory.Delete(antigo, true);

        Info("Parando o serviço...");
        // The server must be stopped before its binaries folder can be moved.
        if (e.ComoServico) PararServico(edicao: Edicao);
        else Ferramentas.Executar(Path.Combine(e.BinPostgres, "pg_ctl.exe"), ["stop", "-D", e.PastaCluster, "-m", "fast", "-w"]);

        try
        {
            // The working binaries are moved aside rather than deleted, so a failed update can
            // move them back.
            Directory.Move(e.PastaPgsql, antigo);
            Info("Copiando a nova versão...");
            ExtrairPacote(null, e.PastaPgsql);
            Iniciar(e.ComoServico, Path.Combine(e.BinPostgres, "pg_ctl.exe"), e.PastaCluster, e.PastaDados);
        }
        catch
        {
            Info("Falhou — voltando para a versão anterior...");
            // The new files are deleted and the old folder moved back only when the old folder
            // exists; if deleting fails, the old folder stays as .antigo and is restored on the
            // next run.
            if (Directory.Exists(antigo))
            {
                try { if (Directory.Exists(e.PastaPgsql)) Directory.Delete(e.PastaPgsql, true); }
                catch { /* antivírus ou o serviço ainda segura os arquivos */ }
                if (!Directory.Exists(e.PastaPgsql)) Directory.Move(antigo, e.PastaPgsql);
            }
            // The old version is restarted as best effort and the original exception is then
            // rethrown.
            try { Iniciar(e.ComoServico, Path.Combine(e.BinPostgres, "pg_ctl.exe"), e.PastaCluster, e.PastaDados); } catch { }
            throw;
        }
        try { Directory.Delete(antigo, true); } catch { /* travado: é apagado na próxima atualização */ }

        // The version is read from the new binaries and saved, so later major-version checks
        // compare against it.
        e.VersaoPostgres = Ferramentas.ExecutarOuFalhar(Path.Combine(e.BinPostgres, "postgres.exe"), ["--version"], "verificar o PostgreSQL").Saida;
        e.Salvar(Edicao, arquivoEstado);
        Info("Atualizado para " + e.VersaoPostgres + ".");
    }

    // ---------------------------------------------------------------- senha do usuário da aplicação

    /// <summary>
    /// Gera uma senha nova, troca no <c>ALTER ROLE</c> e reescreve a credencial salva neste computador. Devolve a senha nova.
    /// </summary>
    /// <param name="configurarEsteComputador">Grava a conexão na máquina desta instalação.</param>
    public string TrocarSenhaApp(EstadoServidor e, string? arquivoEstado = null, bool configurarEsteComputador = true)
    {
        // Needs the current password from the saved state to log in as the app role.
        var atual = e.SenhaApp ?? throw new FalhaInstalacao("A senha atual não pôde ser lida neste computador.");
        var nova = Ferramentas.GerarSenha();
        var cs = new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Port = e.Porta, Username = e.Usuario, Password = atual, Database = e.Banco, Timeout = 10 }.ConnectionString;

        // o nome da role vem do estado salvo nesta máquina, com aspas por garantia
        void Definir(string senha, string senhaConexao)
        {
            using var con = new NpgsqlConnection(Banco.ComProtocolo(new NpgsqlConnectionStringBuilder(cs) { Password = senhaConexao }.ConnectionString));
            con.Open();
            // The role name is quoted as an identifier with inner double quotes doubled, and the
            // password is a literal with single quotes doubled.
            Sql(con, $"ALTER ROLE \"{e.Usuario.Replace("\"", "\"\"")}\" PASSWORD '{senha.Replace("'", "''")}'");
        }

        // The password changes in the database first; only then is it written to the state file.
        Definir(nova, atual);
        e.SenhaApp = nova;
        // If saving fails, the database is switched back to the old password by logging in with
        // the new one, so the saved state and the database agree again.
        try { e.Salvar(Edicao, arquivoEstado); }
        catch
        {
            e.SenhaApp = atual;                     // se não conseguir gravar, volta a senha antiga para ainda funcionar
            NpgsqlConnection.ClearAllPools();       // melhor esforço: descarta as conexões guardadas no pool
            try { Definir(atual, nova); } catch { /* melhor esforço */ }
            throw;
        }
        if (configurarEsteComputador)
        {
            var c = new ConfigLocal { Host = "localhost", Porta = e.Porta, Banco = e.Banco, Usuario = e.Usuario };
            c.Senha = nova;
            // Client config errors are ignored; the returned password still allows manual
            // configuration.
            try { ConfigurarCliente(c); } catch { }
        }
        return nova;
    }

    // ---------------------------------------------------------------- remoção

    public void Remover(EstadoServidor e, bool apagarDados, string? arquivoEstado = null)
    {
        var pgCtl = Path.Combine(e.BinPostgres, "pg_ctl.exe");
        if (e.ComoServico)
        {
            Info("Parando e removendo o serviço do Windows...");
            // RemoverServico also deletes the service directly if pg_ctl cannot unregister it; if
            // it is still listed, removal stops before any file is deleted.
            RemoverServico(pgCtl);
            if (ServicoExiste(Edicao)) throw new FalhaInstalacao("Não foi possível remover o serviço do Windows. Reinicie o computador e tente de novo.");
        }
        else if (File.Exists(pgCtl))
        {
            Info("Parando o banco...");
            // A plain process is stopped only when pg_ctl.exe is still present.
            Ferramentas.Executar(pgCtl, ["stop", "-D", e.PastaCluster, "-m", "fast", "-w"]);
        }

        // The database rule is removed only when the state says it was created and the edition
        // defines one.
        if (e.FirewallBanco)
            if (Edicao.RegraFirewallBanco is { } regraBanco)
            {
                Info("Removendo a regra do firewall do banco...");
                Ferramentas.RemoverFirewall(regraBanco);
            }

        // Removed by rule name, so it works whichever port the rule used.
        if (e.PortaFirewallMobile is not null || e.FirewallBanco) // regra velha sem a porta gravada, ou porta que já trocou: remove pelo nome
        {
            Info("Removendo a regra do firewall do celular...");
            Ferramentas.RemoverFirewall(Edicao.RegraFirewallMobile);
        }

        Info("Removendo os arquivos do programa...");
        if (Directory.Exists(e.PastaPgsql)) Directory.Delete(e.PastaPgsql, true);
        // PastaProgramas is removed only when nothing else is left in it.
        if (Directory.Exists(e.PastaProgramas) && !Directory.EnumerateFileSystemEntries(e.PastaProgramas).Any())
            Directory.Delete(e.PastaProgramas);

        // The data folder survives unless apagarDados, which allows a later install to reuse it.
        if (apagarDados && Directory.Exists(e.PastaDados))
        {
            Info("Apagando os dados do banco...");
            Directory.Delete(e.PastaDados, true);
        }

        // The state is deleted last, so a failure earlier leaves it in place for another removal
        // attempt.
        EstadoServidor.Apagar(Edicao, arquivoEstado);
        Info(apagarDados ? "Servidor removido (dados apagados)." : $"Servidor removido. Os dados foram mantidos em {e.PastaDados} e podem ser reaproveitados numa nova instalação.");
    }
}
