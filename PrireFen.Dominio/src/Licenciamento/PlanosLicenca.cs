namespace PrireFen.Dominio.Licenciamento;

/// <summary>
/// Os planos que uma chave pode trazer. O plano só descreve: os módulos liberados são os da
/// chave somados aos do plano.
/// </summary>
public static class PlanosLicenca
{
    /// <summary>Um plano: chave gravada na licença, nome para a tela e os módulos que ele traz.</summary>
    public sealed record Plano(string Chave, string Nome, IReadOnlyList<string> Modulos);

    /// <summary>Todos os módulos, inclusive os que vierem depois.</summary>
    private const string Todos = "*";

    private static readonly IReadOnlyList<Plano> Planos =
    [
        // Os módulos vêm listados na própria chave.
        new("personalizado", "Personalizado", []),
        new("completo", "Completo", [Todos]),
    ];

    /// <summary>O plano da chave; <c>null</c> para um plano que este programa não conhece.</summary>
    public static Plano? Obter(string? chave) => Planos.FirstOrDefault(p => p.Chave == chave);

    /// <summary>
    /// Se a lista cobre o módulo: o próprio, um módulo-pai (<c>vendas</c> cobre <c>vendas.nfce</c>)
    /// ou <c>*</c>.
    /// </summary>
    public static bool Cobre(IEnumerable<string> modulos, string modulo) =>
        modulos.Any(m => m == Todos || m == modulo || modulo.StartsWith(m + ".", StringComparison.Ordinal));

    /// <summary>O nome do plano; um plano desconhecido aparece pela própria chave.</summary>
    public static string NomeDe(string? chave) => Obter(chave)?.Nome ?? chave ?? "";

    /// <summary>
    /// O plano em uma linha: o nome e, entre parênteses, os módulos da chave que o plano não traz.
    /// Sem <paramref name="nomeModulo"/> (ou sem nome para um módulo) sai a chave do módulo.
    /// </summary>
    public static string Descrever(string plano, IReadOnlyList<string> modulos, Func<string, string?>? nomeModulo = null)
    {
        var doPlano = Obter(plano)?.Modulos ?? [];
        var extras = modulos
            .Where(m => !Cobre(doPlano, m))
            .Select(m => m == Todos ? "todos os módulos" : nomeModulo?.Invoke(m) ?? m)
            .ToList();
        return extras.Count == 0 ? NomeDe(plano) : $"{NomeDe(plano)} ({string.Join(", ", extras)})";
    }
}
