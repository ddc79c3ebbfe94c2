namespace PrireFen.Dados.Relatorios;

/// <summary>Grava um relatório em PDF (ver <see cref="ExportadorPdf"/>).</summary>
public class PdfRelatorio
{
    public void Salvar(Relatorio r, string caminho) => ExportadorPdf.Salvar(r, caminho);
}
