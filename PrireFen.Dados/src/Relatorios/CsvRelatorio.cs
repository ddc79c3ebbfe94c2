namespace PrireFen.Dados.Relatorios;

/// <summary>Grava um relatório em CSV para o Excel (ver <see cref="ExportadorCsv"/>).</summary>
public class CsvRelatorio
{
    public void Salvar(Relatorio r, string caminho) => ExportadorCsv.Salvar(r, caminho);
}
