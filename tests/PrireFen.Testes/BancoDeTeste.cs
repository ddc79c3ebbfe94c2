using Npgsql;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireFen.Testes;

/// <summary>
/// O banco dos testes: um banco novo por execução, no PostgreSQL de PRIREFEN_PG, preparado pelo
/// mesmo caminho do programa (Banco.Usar e Banco.Inicializar).
/// </summary>
public static class BancoDeTeste
{
    private static readonly Lazy<string> _principal = new(() =>
    {
        var cs = Novo("prirefen_teste");
        Banco.Usar(cs);
        Banco.Inicializar();
        return cs;
    });

    /// <summary>Conexão do banco compartilhado, já inicializado e ligado ao programa.</summary>
    public static string Garantir() => _principal.Value;

    /// <summary>Cria um banco vazio e devolve a conexão dele (sem ligar o programa nele).</summary>
    public static string Novo(string prefixo)
    {
        var b = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PRIREFEN_PG")
            ?? throw new InvalidOperationException("Defina PRIREFEN_PG com a conexão do PostgreSQL dos testes."));
        var nome = $"{prefixo}_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Environment.ProcessId}";
        using (var c = new NpgsqlConnection(b.ConnectionString))
        {
            c.Open();
            using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{nome}\"", c);
            cmd.ExecuteNonQuery();
        }
        b.Database = nome;
        b.Pooling = false;
        return b.ConnectionString;
    }

    private static readonly Lazy<Usuario> _admin = new(() =>
    {
        Garantir();
        var usuarios = new UsuarioServico();
        return usuarios.ExisteAlgumUsuario()
            ? usuarios.Listar().First(u => u.Perfil == PerfilUsuario.Administrador && u.Ativo)
            : usuarios.CriarPrimeiroAdministrador("admin", "Administrador", "Senha@123", "Loja dos Testes");
    });

    /// <summary>O administrador do banco compartilhado (o primeiro usuário, criado como o programa cria).</summary>
    public static Usuario Admin => _admin.Value;

    /// <summary>Roda a ação com o programa ligado a outro banco e volta ao compartilhado.</summary>
    public static void EmOutroBanco(string connectionString, Action acao)
    {
        var principal = Garantir();
        Banco.Usar(connectionString);
        try { acao(); }
        finally { Banco.Usar(principal); }
    }

    /// <summary>Um valor escalar lido direto no banco compartilhado.</summary>
    public static object? Escalar(string sql)
    {
        using var c = new NpgsqlConnection(Garantir());
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }
}
