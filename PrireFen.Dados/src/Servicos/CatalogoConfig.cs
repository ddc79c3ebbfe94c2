using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Catálogo das opções da aba Opções.</summary>
public static class CatalogoConfig
{
    /// <summary>Tudo o que há para escolher, na ordem em que aparece.</summary>
    public static IReadOnlyList<OpcaoConfig> Todas { get; } = Conferir(
    [
        .. OpcoesVenda.Itens,
        .. OpcoesDinheiro.Itens,
        .. OpcoesCatalogo.Itens,
        .. OpcoesPrecos.Itens,
        .. OpcoesRestaurante.Itens,
        .. OpcoesSuprimentos.Itens,
        .. OpcoesServicos.Itens,
        .. OpcoesInicio.Itens,
        .. OpcoesPlataforma.Itens,
    ]);

    /// <summary>
    /// Must stay below Todas, because static initializers run in textual order. Conferir has
    /// already rejected repeated keys, so ToDictionary cannot throw here.
    /// </summary>
    private static readonly Dictionary<string, OpcaoConfig> PorChave = Todas.ToDictionary(o => o.Chave);

    /// <summary>O que está salvo para a opção; o padrão quando ela ainda não foi escolhida.</summary>
    public static string Valor(AppDbContext db, string chave) => Valor(db, Opcao(chave));

    internal static string Valor(AppDbContext db, OpcaoConfig o)
    {
        // A saved value that is blank or no longer fits the option's type is ignored, so Inteiro
        // and Decimal always receive parseable text.
        string? salvo = db.Configuracoes.AsNoTracking().Where(c => c.Chave == o.Chave).Select(c => c.Valor).FirstOrDefault()?.Trim();
        if (!string.IsNullOrEmpty(salvo) && Serve(o, salvo))
            return salvo;
        // The segment is queried only for options with per-segment defaults.
        if (o.PadraoPorSubtipo.Count == 0)
            return o.Padrao;
        string? subtipo = db.Configuracoes.AsNoTracking().Where(c => c.Chave == "empresa.segmento").Select(c => c.Valor).FirstOrDefault();
        // With no saved segment, or a segment without its own entry, Padrao is used.
        return subtipo is not null && o.PadraoPorSubtipo.TryGetValue(subtipo, out string? porSubtipo) ? porSubtipo : o.Padrao;
    }

    /// <summary>A opção está ligada? (Para as opções de escolha "sim"/"não".)</summary>
    public static bool Ligada(AppDbContext db, string chave) => Valor(db, chave) == "sim";

    /// <summary>O que está salvo, como número inteiro.</summary>
    public static int Inteiro(AppDbContext db, string chave) => int.Parse(Valor(db, chave), NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary>O que está salvo, como número.</summary>
    public static decimal Decimal(AppDbContext db, string chave) => decimal.Parse(Valor(db, chave), NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>A opção do catálogo; recusa chave fora dele.</summary>
    public static OpcaoConfig Opcao(string chave) =>
        PorChave.TryGetValue(chave, out var o) ? o : throw new RegraNegocioException($"Opção desconhecida: {chave}.");

    /// <summary>Para guardar a opção: recusa a escolha que não cabe. Devolve a mensagem de erro, ou null quando a escolha serve ou está vazia.</summary>
    public static string? Erro(OpcaoConfig o, string? valor)
    {
        string v = (valor ?? "").Trim();
        // Blank is accepted because it means no choice, and Valor then returns the default.
        if (v.Length == 0 || Serve(o, v))
            return null;
        return o.Tipo switch
        {
            TipoOpcao.SimNao => $"{o.Titulo}: escolha sim ou não.",
            TipoOpcao.Inteiro => $"{o.Titulo}: digite um número inteiro.",
            TipoOpcao.Decimal => $"{o.Titulo}: digite um número.",
            _ => $"{o.Titulo}: escolha uma das opções.",
        };
    }

    /// <summary>
    /// Numbers use the invariant culture, so the decimal point is '.' on any machine locale.
    /// Unknown types accept any text.
    /// </summary>
    private static bool Serve(OpcaoConfig o, string v) => o.Tipo switch
    {
        TipoOpcao.SimNao => v is "sim" or "nao",
        TipoOpcao.Inteiro => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
        TipoOpcao.Decimal => decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out _),
        TipoOpcao.Escolha => o.Escolhas.Contains(v),
        _ => true,
    };

    /// <summary>
    /// Runs once while the class initialises. A throw here makes every member of CatalogoConfig
    /// fail with TypeInitializationException.
    /// </summary>
    internal static IReadOnlyList<OpcaoConfig> Conferir(IReadOnlyList<OpcaoConfig> opcoes)
    {
        var chaves = new HashSet<string>();
        foreach (OpcaoConfig o in opcoes)
        {
            if (!chaves.Add(o.Chave))
                throw new InvalidOperationException($"Opção repetida: {o.Chave}.");
            if (string.IsNullOrWhiteSpace(o.Titulo) || string.IsNullOrWhiteSpace(o.Ajuda) || string.IsNullOrWhiteSpace(o.Grupo))
                throw new InvalidOperationException($"Opção sem título, ajuda ou grupo: {o.Chave}.");
            // Every default, per-segment ones included, must pass Serve, which keeps Valor's
            // fallback parseable.
            if (o.PadraoPorSubtipo.Values.Append(o.Padrao).Any(p => !Serve(o, p)))
                throw new InvalidOperationException($"Opção sem padrão que funcione sozinho: {o.Chave}.");
        }
        return opcoes;
    }
}
