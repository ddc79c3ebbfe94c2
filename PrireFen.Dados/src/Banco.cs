using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados;

public static class Banco
{
    private static string? _connectionString;
    private static ConfigLocal? _config;
    private static bool _usarManual;

    public static string ArquivoConfigPortatil => Path.Combine(AppContext.BaseDirectory, "config.json");

    public static string ArquivoConfigMaquina => ArquivoConfigMaquinaDe(Edicao.Atual);

    public static string ArquivoConfigMaquinaDe(Edicao edicao) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), edicao.Pasta, "config.json");

    public static string ArquivoConfigUsuario => ArquivoConfigUsuarioDe(Edicao.Atual);

    public static string ArquivoConfigUsuarioDe(Edicao edicao) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), edicao.PastaUsuario, "config.json");

    /// <summary>A portátil é o desejo explícito (programa em pendrive) e manda. Entre as
    /// instaladas, a edição usuária é a escolha da pessoa na tela de conexão e ganha do
    /// config da máquina criado por outra edição — só o mais novo setaria a preferência
    /// contra a escolha recém-feita.</summary>
    public static string ArquivoConfig
    {
        get
        {
            // The portable file beside the executable wins whenever it exists, whatever the dates
            // of the other two.
            if (File.Exists(ArquivoConfigPortatil)) return ArquivoConfigPortatil;
            var usuario = new FileInfo(ArquivoConfigUsuario);
            var maquina = new FileInfo(ArquivoConfigMaquina);
            // On equal write times the user file wins. If neither file exists, the machine path
            // comes back, and SalvarConfig tries to create it.
            return usuario.Exists && (!maquina.Exists || usuario.LastWriteTimeUtc >= maquina.LastWriteTimeUtc)
                ? usuario.FullName
                : maquina.FullName;
        }
    }

    public static bool ExisteConfig =>
        File.Exists(ArquivoConfigPortatil) || File.Exists(ArquivoConfigUsuario) || File.Exists(ArquivoConfigMaquina);

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>Sem config válida, os padrões (localhost, porta 5432) — uma tela de conexão
    /// que abra o programa vazio na instalação local era a versão anterior, que não tinha
    /// tela de conexão e simplesmente nascia naquela tela.</summary>
    public static string? ErroConfig { get; private set; }

    /// <summary>
    /// Read once and cached. Only SalvarConfig replaces it, so later edits to the file on disk are
    /// not seen by this process.
    /// </summary>
    public static ConfigLocal Config => _config ??= LerConfig();

    private static ConfigLocal LerConfig()
    {
        ErroConfig = null;
        // With no file, defaults come back and ErroConfig stays null, so "no config" and
        // "unreadable config" stay apart.
        if (!ExisteConfig) return new ConfigLocal();
        try
        {
            return JsonSerializer.Deserialize<ConfigLocal>(File.ReadAllText(ArquivoConfig), Json)
                ?? new ConfigLocal();
        }
        catch (Exception ex)
        {
            ErroConfig = $"O arquivo de configuração {ArquivoConfig} está ilegível ({ex.GetBaseException().Message}).";
            return new ConfigLocal();
        }
    }

    public static void SalvarConfig(ConfigLocal cfg)
    {
        var json = JsonSerializer.Serialize(cfg, Json);
        // The target is chosen before writing. After a fallback write, the user file is the
        // newest, so ArquivoConfig picks it on the next read.
        var destino = ArquivoConfig;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.WriteAllText(destino, json);
        }
        catch (UnauthorizedAccessException) when (destino != ArquivoConfigUsuario && destino != ArquivoConfigPortatil)
        {
            // Ao trocar de edição, a escolha deixa de ser da máquina: do modo portátil vai
            // para a Windows de usuário; do modo da máquina, vai para o padrão da edição.
            // Nunca cria um arquivo vizinho de um modo que nenhum programa lê, que nasceria
            // com uma senha que sumiria dali a instantes.
            destino = ArquivoConfigUsuario;
            Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
            File.WriteAllText(destino, json);
        }
        // The cache is reset only after a successful write. If both writes fail, the exception
        // propagates and the previous config stays in effect.
        _config = cfg;
        // This also drops a connection string set by Usar, so ConnectionString is rebuilt from the
        // saved config.
        _connectionString = null;
        ErroConfig = null;
    }

    public static string ConnectionString => _connectionString ??= ComProtocolo(Config.MontarConnectionString());

    /// <summary>A conexão realmente efetiva — inalterada, para o diagnóstico falar a mesma
    /// língua que a conexão: o piggyback do <see cref="VigiaBanco"/> bloqueaia com esta e,
    /// sobre setas montadas à parte, bloqueaia pra sempre sem saber.</summary>
    public static string ConnectionStringEfetiva => ConnectionString;

    /// <summary>Conexão manual para a sessão: deixa de existir o config.json como autoridade
    /// até reiniciar (serve tanto para ligar quanto para pôr no ar como está).</summary>
    public static void Usar(string connectionString)
    {
        _usarManual = true;
        // The manual string replaces the cached one, but Config stays loaded and still supplies
        // the command timeout in Opcoes.
        _connectionString = ComProtocolo(connectionString);
        VigiaBanco.Esquecer();
    }

    /// <summary>Quem está na máquina — trava em vez de vigia. Precedência: o config.json da
    /// instalação, se houver dados preenchidos (é a intenção da pessoa; o MANUAL deste folder
    /// criava o pneu de correr como um, vigiar ele e rodar outro); depois a escolha manual da
    /// sessão (usada quando a conexão nem abre — configurar sem fechar); por último o próprio.</summary>
    public static string Terminal
    {
        get
        {
            // After Usar, a config not yet loaded is never read here; one already loaded still
            // supplies its TerminalId.
            var formal = _config == null && _usarManual ? null : Config.TerminalId;
            return !string.IsNullOrWhiteSpace(formal) ? formal.Trim() : Environment.MachineName;
        }
    }

    /// <summary>Um destravar nas máquinas de loja: antes de 2026-07-09 o padrão do programa
    /// era vigiar, e instalação que confirmou outra alimentou em loja a planilha de controle
    /// de uma nota de cliente — nunca corrigido porque perguntar máquina a máquina não tem
    /// ciência. Se o banco vigia e o config.json da instalação existe válido mas não diz o
    /// terminal, isto escreve o nome do PC e adota — e nenhum PC usado para cadastrar chega
    /// a virar registro por acidente. Só muda o que nunca foi feito.</summary>
    public static void FixarTerminal()
    {
        if (!ExisteConfig || ErroConfig != null || !string.IsNullOrWhiteSpace(Config.TerminalId)) return;
        // Changes a copy. If the save fails, the cache keeps a blank TerminalId and Terminal still
        // yields the machine name.
        var c = Config.Clonar();
        c.TerminalId = Environment.MachineName;
        try { SalvarConfig(c); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sem permissão para gravar, usa o nome do PC na memória e segue: destravado é
            // destravado — e o pop-up da conexão nasceria de novo a cada abertura.
        }
    }

    private static string NomeAplicacao()
    {
        // Keeps printable ASCII only, without spaces or parentheses, so the process id in
        // parentheses stays unambiguous. Example: "Caixa 1 (loja)" becomes "Caixa1loja", cut to 25
        // characters.
        var t = new string(Terminal.Where(c => c > ' ' && c < 127 && c != '(' && c != ')').ToArray());
        // O pg_stat_activity do servidor é o espelho de transparência do "outros usuários
        // conectados" — língua de operador (suporte de loja), não do Administrador.
        return $"Obveria Commerce {VersaoCliente} - {(t.Length > 25 ? t[..25] : t)} ({Environment.ProcessId})";
    }

    /// <summary>
    /// String efetiva de testar: encerra o pooling (nada de reabrir conexão-zumbi depois de
    /// trocar saída/senha) e carrega o <see cref="ProtocoloGravacao"/> — mesmo popup do
    /// programa em execução é testado sob a regra do dia que ele estiver rodando.
    /// </summary>
    public static string? TestarConexao(string connectionString)
    {
        try
        {
            // Pooling off makes each test open a fresh physical connection with the credentials
            // just typed. A null return means success.
            var b = new NpgsqlConnectionStringBuilder(ComProtocolo(connectionString)) { Pooling = false };
            using var c = new NpgsqlConnection(b.ConnectionString);
            c.Open();
            return null;
        }
        catch (Exception ex)
        {
            // Takes the first PostgresException anywhere in the chain, including inside
            // AggregateExceptions. Unmapped SQLSTATEs use the server text, or else the base
            // exception message.
            return Todas(ex).OfType<PostgresException>().FirstOrDefault()?.SqlState switch
            {
                "28P01" => "Usuário ou senha do banco incorretos.",
                "3D000" => "O banco de dados informado não existe no servidor.",
                "28000" => "O servidor recusou este computador (fora da rede local permitida).",
                _ => Todas(ex).OfType<PostgresException>().FirstOrDefault()?.MessageText
                    ?? ex.GetBaseException().Message,
            };
        }
    }

    private static IEnumerable<Exception> Todas(Exception ex)
    {
        while (ex != null)
        {
            yield return ex;
            if (ex is AggregateException agg)
                foreach (var sub in agg.InnerExceptions)
                    foreach (var nivel in Todas(sub)) yield return nivel;
            ex = ex.InnerException!;
        }
    }

    /// <summary>
    /// O protocolo de gravação tem que estar na conexão INTEIRA: cómodo
    /// vizinho de migrações que alteram DELETE.
    /// </summary>
    internal static DbContextOptions<AppDbContext> Opcoes(string cs) => new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(ComProtocolo(cs), o => o.CommandTimeout(Config.TimeoutSegundos))
        .UseSnakeCaseNamingConvention()
        .AddInterceptors(ProtecaoGravacao.Unica, HoraDoHistorico.Unica).Options;

    /// <summary>Toda conexão do programa carrega o protocolo — por aqui, por
    /// SistemaInicializador e migrador (que montam seu próprio builder).</summary>
    public static string ComProtocolo(string connectionString)
    {
        // An ordinal check: a string already naming the setting comes back unchanged, so Opcoes
        // applied to ConnectionString adds no second -c option.
        if (connectionString.Contains("obveria.versao", StringComparison.Ordinal)) return connectionString;
        var b = new NpgsqlConnectionStringBuilder(connectionString);
        // Prepended to existing options, which are kept. Example: "-c search_path=x" becomes "-c
        // obveria.versao=2 -c search_path=x".
        b.Options = $"-c obveria.versao={ProtocoloGravacao}" + (string.IsNullOrWhiteSpace(b.Options) ? "" : " " + b.Options);
        // An ApplicationName set by the caller is kept.
        if (string.IsNullOrWhiteSpace(b.ApplicationName)) b.ApplicationName = NomeAplicacao();
        return b.ConnectionString;
    }

    public static AppDbContext Criar() => new(Opcoes(ConnectionString));

    public static string VersaoCliente { get; } = typeof(Banco).Assembly.GetName().Version!.ToString(3);

    public const int ProtocoloGravacao = 2;

    public const int VersaoTrava = 2;

    public static ResultadoInicializar Inicializar(IProgress<string>? progresso = null,
        Func<SituacaoMigracao, bool>? confirmar = null)
        => ManutencaoBanco.Inicializar(progresso, confirmar, new OpcoesManutencao());

    internal static void InstalarTravaVersao(NpgsqlConnection c) =>
        ManutencaoBanco.InstalarTrava(c);

    internal static void RemoverTravaVersao(NpgsqlConnection c) =>
        ManutencaoBanco.RemoverTrava(c);
}
