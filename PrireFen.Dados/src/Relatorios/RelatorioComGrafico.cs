/*
 * Adds a chart title, chart points and an optional totals row to a report.
 */
using PrireFen.Dados.Servicos;

namespace PrireFen.Dados.Relatorios;

public class RelatorioComGrafico : Relatorio
{
    public string TituloGrafico { get; set; } = "";
    /// <summary>
    /// Starts empty and has no setter, so callers fill this list in place.
    /// </summary>
    public List<PontoGrafico> Grafico { get; } = [];

    public object[]? LinhaTotal { get; set; }
}
