using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Backup do banco em disco, como .scbak: um ZIP com um CSV por tabela e um manifesto.
///
/// O CSV do PostgreSQL se escreve nativo com COPY TO STDOUT e se lê de volta com COPY FROM STDIN
/// — é texto puro, o banco todo sem mapear entidade por entidade. O manifesto guarda quem
/// escreveu o arquivo e em que migração estava — é o que impede a restauração de um banco
/// de uma versão num sistema de outra.
/// </summary>
public class BackupServico
{
    public const string Extensao = ".scbak";
    private const string Prefixo = "prirefen-";

    /// <summary>
    /// These tables are never exported or loaded, but restore still truncates them, so they come
    /// back empty.
    /// </summary>
    internal static readonly IReadOnlySet<string> TabelasDerivadas = new HashSet<string>
    {
        "resumo_venda_dia",
        "ruptura_periodos",
    };

    public record Manifesto(
        string Sistema,
        int Formato,
        string Migration,
        DateTime CriadoEmUtc,
        string Computador,
        Dictionary<string, long> Tabelas);

    /// <summary>
    /// Tabelas em ordem topológica pelas chaves estrangeiras — pai antes do filho — mais as FKs
    /// que, por causa de ciclos, chegam fora de ordem e precisam ficar diferidas na restauração.
    /// </summary>
    private static List<string> TabelasOrdenadas(AppDbContext db, out List<(string Filho, string Constraint)> foraDeOrdem)
    {
        var con = (NpgsqlConnection)db.Database.GetDbConnection();
        if (con.State != System.Data.ConnectionState.Open)
            con.Open();

        var tabelas = new List<string>();
        using (var cmd = new NpgsqlCommand(
            """
            SELECT c.relname
            FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE n.nspname = current_schema() AND c.relkind IN ('r','p') AND c.relname <> '__EFMigrationsHistory'
            ORDER BY c.relname
            """, con))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                tabelas.Add(r.GetString(0));

        // as dependências de cada tabela, na ordem do Postgres
        var pais = tabelas.ToDictionary(t => t, _ => new List<string>());
        var fks = new List<(string Filho, string Pai, string Constraint)>();
        using (var cmd = new NpgsqlCommand(
            """
            SELECT f.relname, p.relname, k.conname
            FROM pg_constraint k
            JOIN pg_class f ON f.oid = k.conrelid
            JOIN pg_class p ON p.oid = k.confrelid
            JOIN pg_namespace n ON n.oid = f.relnamespace
            WHERE k.contype = 'f' AND n.nspname = current_schema()
            ORDER BY f.relname, k.conname
            """, con))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                if (pais.TryGetValue(r.GetString(0), out var lista) && r.GetString(1) != r.GetString(0))
                {
                    lista.Add(r.GetString(1));
                    fks.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
                }

        // profundidade pela DFS: pai antes do filho. Uma chave em ciclo não é visitada 2 vezes.
        var resultado = new List<string>();
        var visitados = new HashSet<string>();
        void visitar(string t)
        {
            // Marking a table before visiting its parents is what ends a cycle: the second visit
            // returns at once, and the table closing the cycle lands before its parent.
            if (!visitados.Add(t)) return;
            foreach (var p in pais[t])
                if (pais.ContainsKey(p)) visitar(p);
            resultado.Add(t);
        }
        foreach (var t in tabelas) visitar(t);

        var posicao = resultado.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i);
        // Example of a cycle a→b→a: the walk from a adds b before a, so the FK from b to a points
        // forward and must be deferred on restore.
        foraDeOrdem = fks.Where(f => posicao.ContainsKey(f.Pai) && posicao[f.Pai] > posicao[f.Filho])
            .Select(f => (f.Filho, f.Constraint)).ToList();
        return resultado;
    }

    /// <summary>
    /// Exporta o banco todo. Devolve o caminho do arquivo gerado.
    /// A leitura é feita numa transação REPEATABLE READ, para que o arquivo seja uma foto
    /// consistente do banco; o ZIP é gravado num .tmp e só renomeado no fim.
    /// </summary>
    public string Exportar(string pastaOuArquivo, int? usuarioId, string motivo = "Backup manual")
    {
        // dois backups no mesmo segundo geram o mesmo nome: o seguinte ganha um sufixo com contador.
        var arquivo = Directory.Exists(pastaOuArquivo) || !Path.HasExtension(pastaOuArquivo)
            ? Path.Combine(pastaOuArquivo, $"{Prefixo}{DateTime.Now:yyyyMMdd-HHmmss}{Extensao}")
            : pastaOuArquivo;
        Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);

        // True only when the name was generated. A path the operator typed is written as given.
        if (arquivo != pastaOuArquivo)
        {
            // o nome escolhido pelo operador é respeitado: só o nome gerado ganha contador
            var contador = 2;
            while (File.Exists(arquivo))
            {
                // Splitting on '_' drops the previous counter, so names go _2, _3 and not _2_3.
                // The prefix and timestamp contain no underscore.
                arquivo = Path.Combine(Path.GetDirectoryName(arquivo)!,
                    $"{Path.GetFileNameWithoutExtension(arquivo).Split('_')[0]}_{contador}{Extensao}");
                contador++;
            }
        }

        var tmp = arquivo + ".tmp";
        using (var db = Banco.Criar())
        {
            var migration = db.Database.GetAppliedMigrations().LastOrDefault() ?? "";
            var tabelas = TabelasOrdenadas(db, out _)
                .Where(t => !TabelasDerivadas.Contains(t)).ToList();

            var contagens = new Dictionary<string, long>();
            var con = (NpgsqlConnection)db.Database.GetDbConnection();
            if (con.State != System.Data.ConnectionState.Open)
                con.Open();

            // The counts and the COPY output come from one snapshot, so the row counts in the
            // manifest match the CSV rows.
            using var tx = con.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
            try
            {
                using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                {
                    foreach (var t in tabelas)
                    {
                        using var cmd = new NpgsqlCommand($"SELECT COUNT(*) FROM \"{t}\"", con, tx);
                        contagens[t] = Convert.ToInt64(cmd.ExecuteScalar());

                        using var reader = con.BeginTextExport(
                            $"COPY \"{t}\" TO STDOUT (FORMAT csv, HEADER true)");
                        using var dentro = zip.CreateEntry(t + ".csv", CompressionLevel.Optimal)
                            .Open();
                        using var escrita = new StreamWriter(dentro, new UTF8Encoding(false));
                        var buffer = new char[81920];
                        int lidos;
                        while ((lidos = reader.Read(buffer, 0, buffer.Length)) > 0)
                            escrita.Write(buffer, 0, lidos);
                    }

                    var manifesto = new Manifesto(
                        "PrireFen", 1, migration, DateTime.UtcNow, Environment.MachineName, contagens);
                    // The manifest is written after every table, so its counts are complete.
                    // LerManifesto looks for this entry name.
                    using var dm = new StreamWriter(zip.CreateEntry("manifesto.json").Open());
                    dm.Write(JsonSerializer.Serialize(manifesto, new JsonSerializerOptions { WriteIndented = true }));
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        // The target is replaced only once the archive is finished. A failed export leaves just
        // the .tmp file.
        File.Move(tmp, arquivo, overwrite: true);
        Auditoria.Registrar(usuarioId, motivo,
            $"{Path.GetFileName(arquivo)} ({new FileInfo(arquivo).Length / 1024:N0} KB)", "Desktop");
        return arquivo;
    }

    public Manifesto LerManifesto(string arquivo)
    {
        using var zip = ZipFile.OpenRead(arquivo);
        using var dm = (zip.GetEntry("manifesto.json")
            ?? throw new RegraNegocioException("Arquivo inválido: não é um backup do PrireFen.")).Open();
        var m = JsonSerializer.Deserialize<Manifesto>(dm)
            ?? throw new RegraNegocioException("Manifesto do backup ilegível.");
        if (m.Sistema != "PrireFen")
            throw new RegraNegocioException("Arquivo inválido: não é um backup do PrireFen.");
        return m;
    }

    /// <summary>
    /// Restaura o banco todo a partir de um .scbak. Destrutiva: o backup de segurança sai antes de
    /// qualquer coisa e o retorno é o caminho dele — a restauração não esconde a reversão.
    /// </summary>
    public string Restaurar(string arquivo, string pastaSeguranca, int usuarioId)
    {
        var manifesto = LerManifesto(arquivo);

        using (var db = Banco.Criar())
        {
            var migration = db.Database.GetAppliedMigrations().LastOrDefault() ?? "";
            // Ordinal, exact match. A database with no migrations compares as the empty string.
            if (!string.Equals(migration, manifesto.Migration, StringComparison.Ordinal))
                throw new RegraNegocioException(
                    $"Este backup é de outra versão do sistema e não pode ser restaurado diretamente." +
                    $"\n\nBackup: {manifesto.Migration}\nSistema: {migration}");

            // Permission is checked against the current database, before anything is written.
            var usuarioReal = db.Usuarios.AsNoTracking().FirstOrDefault(u => u.Id == usuarioId);

            if (usuarioReal == null || !usuarioReal.Ativo || usuarioReal.Perfil != PerfilUsuario.Administrador)
                throw new RegraNegocioException("Somente administradores podem restaurar backups.");
        }

        // The safety backup uses its own connection and commits on its own, so it remains if the
        // restore rolls back.
        var seguranca = Exportar(pastaSeguranca, usuarioId, "Backup de segurança (antes de restaurar)");

        using var banco = Banco.Criar();
        // The table list comes from the live schema, not the archive. A table with no CSV in the
        // archive stays truncated.
        var tabelas = TabelasOrdenadas(banco, out var foraDeOrdem);

        var con = (NpgsqlConnection)banco.Database.GetDbConnection();

        if (con.State != System.Data.ConnectionState.Open)
            con.Open();

        using var zip = ZipFile.OpenRead(arquivo);

        // tudo em uma transação: se algum CSV falhar a meio, o banco volta como estava —
        // o backup de segurança sempre existe, mas a restauração nunca deixa banco pela metade
        using var tx = con.BeginTransaction();
        void Executar(string sql)
        {
            using var c = new NpgsqlCommand(sql, con, tx);
            c.ExecuteNonQuery();
        }

        try
        {
            // License rows are read before the truncate so that AoRestaurar can reconcile them
            // with the loaded data.
            var licencaLocal = Licencas.LerLinhas(con, tx);

            // One statement for all tables, so the FKs between them do not block the truncate.
            using (var c = new NpgsqlCommand(
                "TRUNCATE " + string.Join(", ", tabelas.Select(t => $"\"{t}\"")) + " RESTART IDENTITY CASCADE", con, tx))
                c.ExecuteNonQuery();

            // FK fora de ordem (ciclos) são adiadas até o fim da carga e depois voltam a NOT DEFERRABLE
            foreach (var (filho, constraint) in foraDeOrdem)
                Executar($"ALTER TABLE \"{filho}\" ALTER CONSTRAINT \"{constraint}\" DEFERRABLE INITIALLY DEFERRED");

            foreach (var t in tabelas.Where(t => !TabelasDerivadas.Contains(t)))
            {
                var entrada = zip.GetEntry(t + ".csv");
                if (entrada == null)
                    continue;

                using var reader = new StreamReader(entrada.Open(), Encoding.UTF8);
                var cabecalho = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(cabecalho))
                    continue;

                // The header was already consumed, so COPY runs without HEADER. Columns are
                // matched by name, and a quote inside a name is doubled.
                var colunas = string.Join(", ", cabecalho.Split(',').Select(c => $"\"{c.Trim('"').Replace("\"", "\"\"")}\""));
                using var escrita = con.BeginTextImport($"COPY \"{t}\" ({colunas}) FROM STDIN (FORMAT csv)");
                var buffer = new char[81920];
                int lidos;
                while ((lidos = reader.Read(buffer, 0, buffer.Length)) > 0)
                    escrita.Write(buffer, 0, lidos);
            }

            // Checks the deferred FKs here, so a violation throws inside the try and the whole
            // load rolls back.
            if (foraDeOrdem.Count > 0)
                Executar("SET CONSTRAINTS ALL IMMEDIATE");
            foreach (var (filho, constraint) in foraDeOrdem)
                Executar($"ALTER TABLE \"{filho}\" ALTER CONSTRAINT \"{constraint}\" NOT DEFERRABLE");

            // reseta as sequências de identidade: o restore gravou Ids explícitos
            // nas identity columns, e a sequência ficou em 1 — o próximo
            // INSERT retornava Id=1 e violava a PK.
            foreach (var t in tabelas)
            {
                // Only a column named exactly "id" is considered. quote_ident keeps the table
                // name's case.
                using var cmd = new NpgsqlCommand(
                    @"SELECT pg_get_serial_sequence(quote_ident(@t), 'id')
                      FROM information_schema.columns
                      WHERE table_schema = current_schema()
                      AND table_name = @t AND column_name = 'id'", con, tx);
                cmd.Parameters.AddWithValue("t", t);
                var seq = cmd.ExecuteScalar() as string;
                if (seq != null)
                    using (var setval = new NpgsqlCommand(
                        $"SELECT setval('{seq}', COALESCE((SELECT MAX(id) FROM \"{t}\"), 0) + 1, false)", con, tx))
                        setval.ExecuteNonQuery();
            }
            var aoRestaurar = Licencas.AoRestaurar(con, tx, licencaLocal);

            // Audit, module reload and license sync run only after a successful commit.
            tx.Commit();
            Auditoria.Registrar(usuarioId, "Backup restaurado",
                $"{Path.GetFileName(arquivo)} (de {manifesto.CriadoEmUtc.ToLocalTime():dd/MM/yyyy HH:mm}, computador {manifesto.Computador})", "Desktop");
            if (aoRestaurar != null)
                Auditoria.Registrar(usuarioId, "Licença mantida depois da restauração", aoRestaurar, "Desktop");
            Modulos.Recarregar();
            Licencas.Sincronizar();
            return seguranca;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>Backup automático: gera, limpa os antigos e devolve o arquivo feito (ou null).</summary>
    public string? Automatico(ConfigLocal cfg)
    {
        if (!cfg.BackupAutomatico)
            return null;

        var pasta = cfg.PastaBackupsEfetiva;
        var feito = Exportar(pasta, null, "Backup automático");

        // The pattern matches generated names only, so files the operator named are never pruned.
        // At least one copy is kept, the newest by creation time.
        foreach (var f in new DirectoryInfo(pasta).GetFiles($"{Prefixo}*{Extensao}")
            .OrderByDescending(f => f.CreationTimeUtc).Skip(Math.Max(1, cfg.BackupManter)))
        {
            // A file that cannot be deleted is left for the next run.
            try { f.Delete(); } catch { }
        }

        return feito;
    }

    /// <summary>
    /// Lists every .scbak file, including ones the operator named. Returns an empty list when the
    /// folder does not exist.
    /// </summary>
    public static List<FileInfo> Listar(string pasta) =>
        Directory.Exists(pasta)
            ? new DirectoryInfo(pasta).GetFiles($"*{Extensao}").OrderByDescending(f => f.CreationTimeUtc).ToList()
            : [];
}
