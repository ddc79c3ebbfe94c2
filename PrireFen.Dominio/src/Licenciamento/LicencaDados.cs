using System.Globalization;
using System.Text.RegularExpressions;

namespace PrireFen.Dominio.Licenciamento;

/// <summary>
/// O que uma licença diz, no formato <see cref="VersaoAtual"/>. Os campos que podem faltar têm valor padrão.
/// </summary>
public sealed partial record LicencaDados
{
    public const int VersaoAtual = 1;

    /// <summary>Teto da carência, em dias.</summary>
    public const int MaxCarencia = 90;

    /// <summary>Teto do nº de caixas.</summary>
    public const int MaxCaixasPermitido = 999;

    /// <summary>Teto do nº de módulos por chave: acima dele a validação recusa a lista.</summary>
    public const int MaxModulos = 200;

    public int Versao { get; init; } = VersaoAtual;

    public string Id { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string? Documento { get; init; }
    public string Plano { get; init; } = "personalizado";
    public IReadOnlyList<string> Modulos { get; init; } = [];
    public DateTime EmitidaEm { get; init; }
    /// <summary>
    /// <c>null</c> quando a licença não vence.
    /// </summary>
    public DateOnly? ValidaAte { get; init; }
    public int DiasCarencia { get; init; }
    /// <summary>0 = ilimitado.</summary>
    public int MaxCaixas { get; init; }
    /// <summary>Código da instalação a que a licença foi emitida.</summary>
    public string? Instalacao { get; init; } = "";
    /// <summary>Código do computador principal.</summary>
    public string? Servidor { get; init; }

    /// <summary>A data de emissão em número (aaaaMMddHHmmss), para comparar em ordem.</summary>
    public long Emissao => long.Parse(EmitidaEm.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>A licença sai pelo plano completo ou pela forma explícita <c>*</c> na lista de módulos.</summary>
    public bool TodosOsModulos => Plano == "completo" || Modulos.Contains("*");

    public bool Inclui(string modulo)
    {
        if (TodosOsModulos || PlanosLicenca.Cobre(Modulos, modulo)) return true;
        var plano = PlanosLicenca.Obter(Plano);
        // An unknown plan adds no modules, so the result is false.
        return PlanosLicenca.Cobre((IEnumerable<string>?)plano?.Modulos ?? Array.Empty<string>(), modulo);
    }

    /// <summary>
    /// Accepts "*" alone, or one to four dot-separated parts of 1 to 40 lowercase letters, digits
    /// or underscores, such as "vendas.nfce".
    /// </summary>
    [GeneratedRegex("^(\\*|[a-z0-9_]{1,40}(\\.[a-z0-9_]{1,40}){0,3})$")]
    private static partial Regex ChaveDeModulo();

    [GeneratedRegex("^[a-z0-9_]{1,40}$")]
    private static partial Regex ChaveDePlano();

    /// <summary>
    /// Allows 1 to 24 characters. The first is a letter or digit, and the rest may also be hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9\\-]{0,23}$")]
    private static partial Regex FormatoId();

    /// <summary>
    /// Os motivos de não ser válida, para pedir o texto de novo a quem a enviou — lista vazia se está tudo em ordem.
    /// </summary>
    public IReadOnlyList<string> Problemas()
    {
        // Collects every problem instead of stopping at the first.
        var problemas = new List<string>();
        if (Versao != VersaoAtual) problemas.Add("Versão do formato desconhecida.");
        if (!FormatoId().IsMatch(Id ?? "")) problemas.Add("Identificador da licença inválido.");
        // Rejects leading or trailing spaces and control characters.
        if (string.IsNullOrWhiteSpace(Cliente) || Cliente.Length > 120 || Cliente != Cliente.Trim() || Cliente.Any(char.IsControl))
            problemas.Add("Informe o nome do cliente (até 120 caracteres).");
        // Null means no document. Otherwise it needs exactly 11 or 14 ASCII digits, with no dots,
        // dashes or slashes.
        if (Documento is not null && (Documento.Length is not (11 or 14) || !Documento.All(char.IsAsciiDigit)))
            problemas.Add("O CNPJ tem 14 dígitos e o CPF tem 11, só números.");
        if (!ChaveDePlano().IsMatch(Plano ?? "")) problemas.Add("Plano inválido.");
        // o teto das listas de módulos: estoura na validação a licença de códigos demais
        if (Modulos is null || Modulos.Count > MaxModulos || Modulos.Any(m => m is null || !ChaveDeModulo().IsMatch(m))
            || Modulos.Distinct().Count() != Modulos.Count) problemas.Add("Lista de módulos inválida.");
        // Requires a UTC date with no fraction of a second, so Emissao, which keeps only whole
        // seconds, matches EmitidaEm exactly. The validity check below runs only when this date
        // passes.
        if (EmitidaEm.Kind != DateTimeKind.Utc || EmitidaEm.Year < 2020 || EmitidaEm.Ticks % TimeSpan.TicksPerSecond != 0) problemas.Add("Data de emissão inválida.");
        else if (ValidaAte is { } ate && ate < DateOnly.FromDateTime(EmitidaEm).AddDays(-1)) problemas.Add("A validade não pode ser anterior à emissão.");
        if (DiasCarencia is < 0 or > MaxCarencia) problemas.Add($"A carência vai de 0 a {MaxCarencia} dias.");
        if (MaxCaixas is < 0 or > MaxCaixasPermitido) problemas.Add($"O número de caixas vai de 0 (sem limite) a {MaxCaixasPermitido}.");
        // The code must already be in its normalized form. A value that TentarNormalizar would
        // accept but change is still rejected.
        if (!CodigoInstalacao.TentarNormalizar(Instalacao, out var inst) || inst != Instalacao) problemas.Add("Código da instalação inválido: confira com o cliente.");
        // A null Servidor is allowed. A value that is present must already be in normalized form.
        if (Servidor is not null && (!CodigoInstalacao.TentarNormalizarServidor(Servidor, out var serv) || serv != Servidor)) problemas.Add("Código do computador principal inválido.");
        return problemas;
    }
}

public sealed class LicencaInvalidaException(MotivoLicenca motivo, string mensagem) : RegraNegocioException(mensagem)
{
    public MotivoLicenca Motivo { get; } = motivo;

    public static string Mensagem(MotivoLicenca motivo) => motivo switch
    {
        MotivoLicenca.Vazia => "Cole a chave de licença ou escolha o arquivo.",
        MotivoLicenca.FormatoDesconhecido => "Isto não parece uma chave de licença do Obveria Commerce. Copie a chave inteira, do começo (WC1-) ao fim.",
        MotivoLicenca.VersaoMaisNova => "Esta chave é de uma versão mais nova do programa. Atualize o Obveria Commerce e tente de novo.",
        MotivoLicenca.Incompleta => "A chave está incompleta ou mudou ao ser copiada. Copie de novo, inteira, ou use o arquivo .wclic.",
        MotivoLicenca.Adulterada => "Esta chave não é válida: foi alterada ou não foi emitida pela Obveria.",
        MotivoLicenca.DadosInvalidos => "A chave está com dados inválidos. Peça outra à Obveria.",
        MotivoLicenca.InstalacaoNaoConfere => "Esta chave foi emitida para outra loja.",
        MotivoLicenca.DataDoServidorDivergente => "A data do computador principal é anterior à emissão desta chave. Confira a data e a hora do Windows.",
        MotivoLicenca.VencidaComRelogioVoltado => "Esta chave já venceu. Peça a renovação à Obveria.",
        MotivoLicenca.EmissaoMaisAntiga => "Já existe uma chave mais nova instalada. Esta não pode substituí-la.",
        MotivoLicenca.SemChaveDeProducao => "Esta cópia do programa é de demonstração e não aceita chave de licença.",
        MotivoLicenca.LicencaCancelada => "Esta chave foi cancelada pela Obveria. Peça outra.",
        _ => "Chave de licença inválida.",
    };

    public static LicencaInvalidaException De(MotivoLicenca motivo) => new(motivo, Mensagem(motivo));
}

/// <summary>Os identificadores das chaves canceladas.</summary>
public static class LicencasCanceladas
{
    /// <summary>
    /// Matching is ordinal, so ids differing only in letter case are different.
    /// </summary>
    public static IReadOnlySet<string> Ids { get; } = new HashSet<string>(StringComparer.Ordinal);
}
