using System.Globalization;

namespace PrireFen.Dados.Relatorios;

// ===========================================================================
//
//   Base comum dos relatórios: dados + layout puro, renderizado por
//   ExportadorPdf (MigraDoc) ou gravado por ExportadorCsv.
//
// ===========================================================================

/// <summary>Como a célula é formatada e alinhada no PDF e como vira texto no CSV.</summary>
public enum Formato { Texto, Inteiro, Quantidade, Moeda, Percentual, Data, DataHora }

/// <summary>
/// Peso controls the column's share of the page width. It also feeds the landscape threshold.
/// </summary>
public record Coluna(string Titulo, Formato Formato = Formato.Texto, double Peso = 1);

/// <summary>Dados e layout de um relatório; Exibir e Csv convertem os valores
/// em texto com cultura pt-BR fixa e datas no fuso local.</summary>
public class Relatorio
{
    public string Titulo { get; init; } = "";
    public string Periodo { get; init; } = "";
    public string Empresa { get; set; } = "";
    public string GeradoPor { get; set; } = "";
    /// <summary>
    /// DateTime.Now has Kind Local, so Local() leaves it unchanged.
    /// </summary>
    public DateTime GeradoEm { get; init; } = DateTime.Now;

    // Acima de 8 de peso total de colunas a folha vai para paisagem.
    public bool Paisagem => Colunas.Sum(c => c.Peso) > 8;

    public List<Coluna> Colunas { get; } = new();
    public List<object[]> Linhas { get; } = new();                 // dados brutos; formatação é feita em Colunas
    public List<(string Rotulo, string Valor)> Resumo { get; } = new();
    public int TotalLinhas { get; set; }

    public static string Exibir(object? v, Formato f)
    {
        if (v == null) return "";
        // Formato.Data shows the date only. Every other format, including Texto, shows date and
        // time.
        if (v is DateTime d)
            return f == Formato.Data
                ? Local(d).ToString("dd/MM/yyyy", PtBr)
                : Local(d).ToString("dd/MM/yyyy HH:mm", PtBr);
        // Moeda 1234.5 → "1.234,50". Quantidade 1234.5 → "1.234,5". Percentual is not scaled: 12.5
        // → "12,5%".
        if (v is decimal dec) return f switch
        {
            Formato.Moeda      => dec.ToString("N2", PtBr),
            Formato.Quantidade => dec.ToString("#,##0.###", PtBr),
            Formato.Percentual => dec.ToString("N1", PtBr) + "%",
            _                  => dec.ToString(null, PtBr),
        };
        return v is IFormattable fmt ? fmt.ToString(null, PtBr) : v.ToString() ?? "";
    }

    public static string Csv(object? v, Formato f)
    {
        if (v == null) return "";
        if (v is DateTime d)
            return f == Formato.Data
                ? Local(d).ToString("dd/MM/yyyy", PtBr)
                : Local(d).ToString("dd/MM/yyyy HH:mm:ss", PtBr);
        // No group separators are used, so Excel reads a plain number: Moeda 1234.5 → "1234,50".
        // Percentual has no "%" sign here.
        if (v is decimal dec) return f switch
        {
            Formato.Moeda      => dec.ToString("0.00", PtBr),
            Formato.Percentual => dec.ToString("0.##", PtBr),
            _                  => dec.ToString("0.####", PtBr),
        };
        return v is IFormattable fmt ? fmt.ToString(null, PtBr) : v.ToString() ?? "";
    }

    // Exibição no fuso LOCAL; data sem Kind é tratada como UTC.
    private static DateTime Local(DateTime d) =>
        d.Kind == DateTimeKind.Utc
            ? d.ToLocalTime()
            : (d.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime()
                : d);

    /// <summary>Cultura FIXA pt-BR: o Excel português espera ';' e ','.</summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}
