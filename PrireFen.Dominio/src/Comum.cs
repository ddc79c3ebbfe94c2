using System.Reflection;

namespace PrireFen.Dominio;

/// <summary>Edição do programa (plano b)</summary>
public sealed record Edicao
{
    /// <summary>MESMO valor gravado pelos .csproj dos DOIS programas.</summary>
    public const string Metadado = "ObveriaEdicao";

    /// <summary>
    /// Only an Id of "free" gives the Free metadata value; every other Id maps to "Completa", so a
    /// new edition also needs a branch in ValorMetadado.
    /// </summary>
    public required string Id { get; init; }
    public required string Nome { get; init; }
    public required string Pasta { get; init; }
    public required string PastaUsuario { get; init; }
    public required string PastaDocumentos { get; init; }
    public required string PackId { get; init; }
    public required string Executavel { get; init; }
    public required string NomeServico { get; init; }
    public required string ChaveRegistro { get; init; }
    public required string PastaProgramas { get; init; }
    /// <summary>
    /// Null means no firewall rule for the database; Free uses null because its database stays
    /// local.
    /// </summary>
    public string? RegraFirewallBanco { get; init; }
    public required string RegraFirewallMobile { get; init; }
    public required int PortaBanco { get; init; }
    public required int PortaMobile { get; init; }
    /// <summary>
    /// This is a count of ports, not the last port. PortaMobileFinal treats zero or less as one
    /// port: 5090 + 10 − 1 = 5099, and 5080 + 1 − 1 = 5080.
    /// </summary>
    public required int PortasMobile { get; init; }
    public required string Mutex { get; init; }
    public required string SetupDoPrograma { get; init; }
    public required string Instalador { get; init; }
    public required string UrlAtualizacoes { get; init; }
    public bool Gratuita { get; init; }
    public bool BancoNaRede { get; init; }
    public bool VenderPeloCelular { get; init; }
    /// <summary>
    /// Null means no edition limits; only Free sets them.
    /// </summary>
    public LimitesEdicao? Limites { get; init; }

    public string AtalhoManutencao => Nome + ": manutenção";

    /// <summary>Última porta da faixa do celular (ao menos uma porta).</summary>
    public int PortaMobileFinal => PortaMobile + Math.Max(1, PortasMobile) - 1;

    /// <summary>Valor gravado no metadado do assembly para esta edição.</summary>
    public string ValorMetadado => Id == "free" ? "Free" : "Completa";

    /// <summary>
    /// A edição deste programa, GRAVADA NO PRÓPRIO ARQUIVO (metadado do assembly, escrito pelo .csproj da edição).
    /// A edição só se decide uma vez, no arranque.
    /// </summary>
    public static Edicao Atual => _atual.Value;

    /// <summary>Edição gravada no assembly informado (cada processo olha para si mesmo).</summary>
    public static Edicao De(Assembly a)
    {
        ArgumentNullException.ThrowIfNull(a);
        // The assembly name is used only to say where a bad value came from in the error text.
        return PorValor(ValorDe(a), a.GetName().Name);
    }

    /// <summary>
    /// Traduz o valor gravado na edição. Sem valor é o Obveria Commerce (compatibilidade com os
    /// programas feitos antes da Free). Valor desconhecido PARALISA com ordem de reinstalar: nunca
    /// inventa um modo e vende por cima desabilitando limites.
    /// </summary>
    public static Edicao PorValor(string? valor, string? origem = null)
    {
        // An assembly with no marker, or a blank value, counts as the full edition and does not
        // throw.
        if (string.IsNullOrWhiteSpace(valor))
            return Completa;
        // The match trims and ignores case, so " free " still finds Free. It returns the shared
        // static instance, which ConferirConjunto relies on.
        foreach (var e in Todas)
            if (string.Equals(e.ValorMetadado, valor.Trim(), StringComparison.OrdinalIgnoreCase))
                return e;
        throw new EdicaoInvalidaException(
            $"Este programa foi gerado com uma edição desconhecida (\"{valor}\"{(origem == null ? "" : " em " + origem)}). " +
            "Instale de novo pelo instalador oficial.");
    }

    /// <summary>
    /// Takes the first attribute whose key matches exactly and with case. It yields null when there
    /// is none, which PorValor treats as Completa.
    /// </summary>
    private static string? ValorDe(Assembly a)
        => a.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => string.Equals(m.Key, Metadado, StringComparison.Ordinal))?.Value;

    /// <summary>
    /// Garante que os DLLs carregados são da MESMA edição (cópia que misture arquivo do Free com arquivo
    /// do Completo recusa, em vez de vender por cima).
    /// </summary>
    public static void ConferirConjunto(params Assembly?[] outros)
    {
        // This reads this assembly's own marker; an unknown value here throws before any
        // comparison.
        var minha = De(typeof(Edicao).Assembly);
        foreach (var o in outros)
        {
            // Null entries are skipped so callers can pass assemblies that may not be loaded.
            if (o == null)
                continue;
            var dela = De(o);
            // Comparing by reference is enough, because every edition comes from Completa or
            // Todas. An unmarked file next to Free files counts as Completa and is refused.
            if (!ReferenceEquals(dela, minha))
                throw new EdicaoInvalidaException(
                    $"Os arquivos do programa estão misturados: {o.GetName().Name} é do {dela.Nome} e o resto é do {minha.Nome}. " +
                    "Instale de novo pelo instalador oficial.");
        }
    }

    /// <summary>Edição completa.</summary>
    public static Edicao Completa { get; } = new()
    {
        Id = "completa",
        Nome = "Obveria Commerce",
        // Caminhos, chaves e nomes de serviço da edição COMPLETA: os atuais (banco e dados já instalados ficam onde estão).
        Pasta = "PrireFen",
        PastaUsuario = "PrireFen",
        PastaDocumentos = "PrireFen",
        PackId = "PrireFen",
        Executavel = "PrireFen",
        NomeServico = "PrireFenDB",
        ChaveRegistro = @"SOFTWARE\PrireFen\Servidor",
        PastaProgramas = "Obveria Commerce Servidor",
        RegraFirewallBanco = "Obveria Commerce - Banco de dados",
        RegraFirewallMobile = "Obveria Commerce - Acesso pelo celular",
        // Portas do cliente com vários caixas: o celular NÃO entra (servidor único da rede).
        PortaBanco = 5432,
        PortaMobile = 5080,
        PortasMobile = 1,
        Mutex = @"Local\ObveriaCommerce.Tela.",
        SetupDoPrograma = "PrireFen-win-Setup.exe",
        Instalador = "ObveriaCommerce-Instalador.exe",
        UrlAtualizacoes = "https://downloads.example/atualizacoes/completo/",
        Gratuita = false,
        BancoNaRede = true,
        VenderPeloCelular = false,
        Limites = null,
    };

    /// <summary>Free: caminhos, portas e nomes próprios para os dois programas conviverem no mesmo computador sem mexer em nada do Obveria Commerce.</summary>
    public static Edicao Free { get; } = new()
    {
        Id = "free",
        Nome = "Obveria Commerce Free",
        Pasta = "ObveriaCommerceFree",
        PastaUsuario = "ObveriaCommerceFree-usuario",
        PastaDocumentos = "Obveria Commerce Free",
        PackId = "ObveriaCommerceFree",
        Executavel = "ObveriaCommerceFree",
        NomeServico = "ObveriaCommerceFreeDB",
        ChaveRegistro = @"SOFTWARE\ObveriaCommerceFree\Servidor",
        PastaProgramas = "Obveria Commerce Free Servidor",
        RegraFirewallBanco = null, // banco local deste computador: nunca recebe conexão de fora
        RegraFirewallMobile = "Obveria Commerce Free - Acesso pelo celular",
        PortaBanco = 5442,
        PortaMobile = 5090,
        PortasMobile = 10, // faixa 5090 a 5099
        Mutex = @"Local\ObveriaCommerceFree.Tela.",
        SetupDoPrograma = "ObveriaCommerceFree-win-Setup.exe",
        Instalador = "ObveriaCommerceFree-Instalador.exe",
        UrlAtualizacoes = "https://downloads.example/atualizacoes/free/",
        Gratuita = true,
        BancoNaRede = false,
        VenderPeloCelular = true,
        Limites = new LimitesEdicao(1),
    };

    /// <summary>As edições ENVELOPADAS por este programa (ordem INDIFERENTE: a ramificação de cada uma é atada ao SEU identificador, nunca à posição da coleção).</summary>
    public static IReadOnlyList<Edicao> Todas { get; } = [Completa, Free];

    /// <summary>
    /// This is evaluated once, on first use. If it throws, Lazy keeps the exception and every later
    /// read of Atual throws it again.
    /// </summary>
    private static readonly Lazy<Edicao> _atual = new(() => De(typeof(Edicao).Assembly));
}

/// <summary>Limites de uma edição. CaixasAbertos: quantos caixas abertos ao mesmo tempo (0 = sem limite).</summary>
public sealed record LimitesEdicao(int CaixasAbertos);

/// <summary>
/// Thrown for an unknown or mixed edition. The message tells the user to reinstall.
/// </summary>
public sealed class EdicaoInvalidaException(string mensagem) : Exception(mensagem);
