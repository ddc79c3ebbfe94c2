using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Página de relatórios: escolhe o tipo (catálogo de <see cref="RelatoriosLoja.Simples"/>), vê a prévia,
/// exporta em PDF ou CSV para a pasta de relatórios, e lista as cópias de segurança (backups) deste computador.
/// </summary>
public partial class RelatoriosViewModel : PaginaViewModel
{
    /// <summary>Onde os relatórios exportados são gravados: Documentos\(pasta da edição)\Relatorios.</summary>
    public static string PastaRelatorios => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Edicao.Atual.PastaDocumentos, "Relatorios");

    /// <summary>Uma cópia de segurança na pasta de backups.</summary>
    public sealed record BackupLinha(string Arquivo, DateTime CriadoEm, string Tamanho, string Caminho);

    public override string Titulo => "Relatórios";
    public override string Descricao => "Relatórios da loja e cópias de segurança";

    public IReadOnlyList<CatalogoRelatorios.Info> Tipos => RelatoriosLoja.Simples;

    [ObservableProperty] private CatalogoRelatorios.Info? _tipoSelecionado;
    [ObservableProperty] private DateTime _de = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _ate = DateTime.Today;
    /// <summary>A prévia do último relatório gerado (colunas com a legenda, "direita" e "largo").</summary>
    [ObservableProperty] private DataView? _previa;
    [ObservableProperty] private string _resumo = "";

    public ObservableCollection<BackupLinha> Backups { get; } = [];

    /// <summary>O tipo escolhido pede o período.</summary>
    public bool UsaDatas => TipoSelecionado?.UsaDatas == true;

    private Relatorio? _relatorio;

    partial void OnTipoSelecionadoChanged(CatalogoRelatorios.Info? value)
    {
        OnPropertyChanged(nameof(UsaDatas));
        if (value is not null) _ = GerarAsync();
    }

    public override Task CarregarAsync() => ExecutarAsync(async () =>
    {
        var pasta = Banco.Config.PastaBackupsEfetiva;
        var arquivos = await Task.Run(() => BackupServico.Listar(pasta));
        Backups.Clear();
        foreach (var f in arquivos)
            Backups.Add(new BackupLinha(f.Name, f.CreationTime, Tamanho(f.Length), f.FullName));
    });

    /// <summary>Gera o relatório escolhido para o período e mostra a prévia.</summary>
    [RelayCommand]
    private Task GerarAsync() => ExecutarAsync(async () =>
    {
        if (TipoSelecionado is not { } tipo) return;
        var (de, ate) = (De.Date, Ate.Date);
        var r = await Task.Run(() => RelatoriosLoja.Gerar(tipo.Tipo, de, ate));
        _relatorio = r;
        Previa = Tabela(r).DefaultView;
        Resumo = string.Join(Environment.NewLine, r.Resumo.Select(x => $"{x.Rotulo}: {x.Valor}"));
        ExportarPdfCommand.NotifyCanExecuteChanged();
        ExportarCsvCommand.NotifyCanExecuteChanged();
    });

    private bool TemRelatorio() => _relatorio is not null;

    [RelayCommand(CanExecute = nameof(TemRelatorio))]
    private Task ExportarPdf() => ExportarAsync("pdf");

    [RelayCommand(CanExecute = nameof(TemRelatorio))]
    private Task ExportarCsv() => ExportarAsync("csv");

    /// <summary>Grava o relatório da prévia na pasta de relatórios, registra na auditoria e abre o arquivo.</summary>
    private Task ExportarAsync(string formato) => ExecutarAsync(async () =>
    {
        if (_relatorio is not { } r) return;
        var usuario = Sessao.Atual;
        var nomeSeguro = string.Concat(r.Titulo.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        var arquivo = Path.Combine(PastaRelatorios, $"{nomeSeguro}-{DateTime.Now:yyyy-MM-dd-HHmmss}.{formato}");
        await Task.Run(() =>
        {
            r.GeradoPor = usuario.Nome;
            Directory.CreateDirectory(PastaRelatorios);
            if (formato == "pdf") ExportadorPdf.Salvar(r, arquivo);
            else ExportadorCsv.Salvar(r, arquivo);
            Auditoria.Registrar(usuario.Id, "Relatório exportado", $"{r.Titulo} ({formato.ToUpperInvariant()}) · {r.Periodo}", "Desktop");
        });
        // Sem programa para abrir, o arquivo já está salvo: mostra onde.
        try { Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true }); }
        catch { Dialogo.Info("Arquivo salvo em:\n" + arquivo); }
    });

    /// <summary>A prévia: uma coluna por coluna do relatório, valores já em texto pt-BR, e a linha de total.</summary>
    private static DataTable Tabela(Relatorio r)
    {
        var t = new DataTable(r.Titulo);
        for (int i = 0; i < r.Colunas.Count; i++)
        {
            var c = r.Colunas[i];
            var col = t.Columns.Add("c" + i, typeof(string));
            col.Caption = c.Titulo;
            col.ExtendedProperties["direita"] = c.Formato is Formato.Inteiro or Formato.Quantidade or Formato.Moeda or Formato.Percentual;
            col.ExtendedProperties["largo"] = c.Peso >= 2;
        }
        void linha(object?[] valores) =>
            t.Rows.Add(r.Colunas.Select((c, i) => (object)Relatorio.Exibir(i < valores.Length ? valores[i] : null, c.Formato)).ToArray());
        foreach (var l in r.Linhas) linha(l);
        if (r is RelatorioComGrafico { LinhaTotal: { } total }) linha(total);
        return t;
    }

    private static string Tamanho(long bytes) => bytes >= 1024 * 1024
        ? $"{bytes / 1024d / 1024d:N1} MB"
        : $"{Math.Max(1, bytes / 1024):N0} KB";
}
