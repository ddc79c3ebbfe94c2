/*
 * Writes a Relatorio to disk either as a semicolon-separated CSV or as an A4 PDF. ExportadorCsv
 * writes the title line, the data rows and an optional total row, passing each value through
 * Relatorio.Csv and then Campo. ExportadorPdf builds a MigraDoc Document in Montar and then
 * renders it with PDFSharp. The Document holds a header band, an optional column chart, a
 * zebra-striped table, a total row, a summary and a page footer. The PDF path needs PDFSharp's
 * process-wide font resolver, which the static constructor installs, and it reads the embedded
 * logo once and keeps it as a base64 string.
 */
using System.Text;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using PrireFen.Dominio;

namespace PrireFen.Dados.Relatorios;

// ===========================================================================
//
//   Exportadores PDF e CSV (PDFSharp + MigraDoc).
//
// ===========================================================================

/// <summary>CSV separado por ';' (Excel em português) com BOM UTF-8, datas dd/MM/aaaa, decimal ','.</summary>
public static class ExportadorCsv
{
    /// <summary>
    /// Values are matched to Colunas by position, so a row that holds more values than there are
    /// columns throws. Only RelatorioComGrafico has a total row, and it is written last with the
    /// same formatting as the data rows.
    /// </summary>
    public static void Salvar(Relatorio r, string caminho)
    {
        var linhas = new StringBuilder();
        linhas.AppendLine(string.Join(";", r.Colunas.Select(c => Campo(c.Titulo))));
        foreach (var linha in r.Linhas)
            linhas.AppendLine(string.Join(";", linha.Select((v, i) => Campo(Relatorio.Csv(v, r.Colunas[i].Formato)))));
        if (r is RelatorioComGrafico g && g.LinhaTotal != null)
            linhas.AppendLine(string.Join(";", g.LinhaTotal.Select((v, i) => Campo(Relatorio.Csv(v, r.Colunas[i].Formato)))));

        // The true argument makes the encoder write the UTF-8 byte order mark, which lets Excel
        // detect the encoding. Any existing file at caminho is overwritten.
        File.WriteAllText(caminho, linhas.ToString(), new UTF8Encoding(true));
    }

    // Duas defesas: aspas quando o valor tem ';' ou quebra de linha; e o
    // apóstrofo na frente dos que começam com =, +, - ou @ — senão o Excel
    // (e outros) lê o campo como FÓRMULA na hora de abrir. Descrição de produto
    // é entrada livre da equipe: "=2+5" não pode virar fórmula no arquivo.
    private static string Campo(string? s)
    {
        // A null value becomes an empty field.
        s ??= "";
        // A value that parses as a decimal, such as "-12", keeps its sign without the prefix so
        // that negative numbers stay numeric. A value such as "-abc" becomes "'-abc".
        if (s.Length > 0 && s[0] is '=' or '+' or '-' or '@' && !decimal.TryParse(s, out _))
            s = "'" + s;
        // Embedded quotes are doubled inside the quoted field, so a"b;c is written as "a""b;c".
        return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}

/// <summary>PDF A4 (paisagem quando a tabela pede) com o padrão visual do sistema.</summary>
public static class ExportadorPdf
{
    static readonly Color Verde = new(0x15, 0x80, 0x3D);
    static readonly Color CinzaTexto = new(0x6B, 0x72, 0x80);
    static readonly Color CinzaLinha = new(0xE2, 0xE6, 0xEA);
    static readonly Color Zebra = new(0xF8, 0xF9, 0xFA);

    /// <summary>
    /// Because registration runs here, any first use of the class installs the resolver before
    /// Salvar or Montar reach PDFSharp.
    /// </summary>
    static ExportadorPdf()
    {
        GarantirFontes();
    }

    // PDFSharp exige um resolver GLOBAL de fontes; este as lê da pasta de
    // fontes do Windows.
    /// <summary>Registra o resolver de fontes (idempotente).</summary>
    public static void GarantirFontes()
    {
        // The lock and the null check mean that repeated or concurrent calls install only one
        // resolver, and a resolver already set elsewhere is left in place.
        lock (TravaFontes)
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new FontesWindows();
    }

    /// <summary>
    /// The field is declared after the static constructor but is still ready in time, because
    /// static field initializers run before the constructor body.
    /// </summary>
    static readonly object TravaFontes = new();

    public static void Salvar(Relatorio r, string caminho)
    {
        // Montar only builds the object model. RenderDocument lays out the pages and resolves the
        // page-count fields, so rendering must happen before saving.
        var renderizador = new PdfDocumentRenderer { Document = Montar(r) };
        renderizador.RenderDocument();
        renderizador.PdfDocument.Save(caminho);
    }

    /// <summary>
    /// Builds the whole layout in reading order on a single section. The method is internal so that
    /// the document can be obtained without rendering it.
    /// </summary>
    internal static Document Montar(Relatorio r)
    {
        var doc = new Document();
        doc.Info.Title = r.Titulo;
        doc.Info.Author = "Obveria Commerce";

        var normal = doc.Styles["Normal"];
        normal.Font.Name = "Segoe UI";
        normal.Font.Size = 8;

        var secao = doc.AddSection();
        var folha = secao.PageSetup;
        folha.PageFormat = PageFormat.A4;
        folha.Orientation = r.Paisagem ? Orientation.Landscape : Orientation.Portrait;
        folha.RightMargin = folha.LeftMargin = Unit.FromCentimeter(1.3);
        folha.TopMargin = Unit.FromCentimeter(1.3);
        folha.BottomMargin = Unit.FromCentimeter(1.6);

        // largura útil (paisagem: 29,7 - 2,6)
        var largura = (r.Paisagem ? 29.7 : 21.0) - 2.6;

        // ---------- cabeçalho: logo à esquerda | marca, título e período à direita
        var topo = secao.AddTable();
        topo.Borders.Width = 0;
        // The usable width is the page width minus the two 1.3 cm margins: 18.4 cm in portrait and
        // 27.1 cm in landscape. The two header columns add up to exactly that width.
        topo.AddColumn(Unit.FromCentimeter(1.6));
        topo.AddColumn(Unit.FromCentimeter(largura - 1.6));
        var linhaCab = topo.AddRow();
        linhaCab.VerticalAlignment = VerticalAlignment.Center;
        linhaCab.Borders.Bottom.Width = 1;
        linhaCab.Borders.Bottom.Color = Verde;
        linhaCab.BottomPadding = Unit.FromPoint(6);
        // When the resource is missing the logo is null, the cell stays empty and the 1.6 cm
        // column is kept.
        var caminhoLogo = Logo();
        if (caminhoLogo != null)
        {
            var imagem = linhaCab.Cells[0].AddImage(caminhoLogo);
            imagem.Height = imagem.Width = Unit.FromCentimeter(1.2);
            imagem.LockAspectRatio = true;
        }

        var celula = linhaCab.Cells[1];
        // If Empresa is blank, the brand line falls back to Edicao.Atual.Nome.
        var marca = celula.AddParagraph(string.IsNullOrWhiteSpace(r.Empresa) ? Edicao.Atual.Nome : r.Empresa);
        marca.Format.Font.Size = 9;
        marca.Format.Font.Color = Verde;
        marca.Format.Font.Bold = true;
        var titulo = celula.AddParagraph(r.Titulo);
        titulo.Format.Font.Size = 16;
        titulo.Format.Font.Bold = true;
        titulo.Format.SpaceBefore = Unit.FromPoint(1);
        // The " por ..." suffix is left out when GeradoPor is blank.
        celula.AddParagraph($"{r.Periodo}   ·   gerado em {r.GeradoEm:dd/MM/yyyy HH:mm}"
                            + (string.IsNullOrWhiteSpace(r.GeradoPor) ? "" : " por " + r.GeradoPor))
              .Format.Font.Color = CinzaTexto;

        // This empty paragraph only adds 8 pt of space below the header band.
        secao.AddParagraph().Format.SpaceAfter = Unit.FromPoint(8);

        // ---------- gráfico (antes da tabela)
        if (r is RelatorioComGrafico com && com.Grafico is { Count: > 0 } && com.Grafico.Any(p => p.Valor != 0))
            Grafico(secao, com, largura);

        // ---------- tabela
        var t = secao.AddTable();
        t.Borders.Width = 0;
        t.Rows.LeftIndent = 0;
        // Columns share the usable width in proportion to Peso. For example, weights 2, 1 and 1 in
        // portrait give 9.2, 4.6 and 4.6 cm.
        var totalPeso = r.Colunas.Sum(c => c.Peso);
        foreach (var col in r.Colunas)
        {
            var c = t.AddColumn(Unit.FromCentimeter(largura * col.Peso / totalPeso));
            c.Format.Alignment = Direita(col.Formato) ? ParagraphAlignment.Right : ParagraphAlignment.Left;
            c.RightPadding = c.LeftPadding = Unit.FromPoint(3);
        }

        var cabecalho = t.AddRow();
        cabecalho.HeadingFormat = true;                        // repete por página
        cabecalho.Shading.Color = Verde;
        cabecalho.BottomPadding = cabecalho.TopPadding = Unit.FromPoint(3);
        for (int i = 0; i < r.Colunas.Count; i++)
        {
            // Titles are upper-cased only in the PDF header; the CSV keeps them as given.
            var p = cabecalho.Cells[i].AddParagraph(r.Colunas[i].Titulo.ToUpperInvariant());
            p.Format.Font.Bold = true;
            p.Format.Font.Size = 7;
            p.Format.Font.Color = Colors.White;
        }

        // The first data row is left plain, the second gets the Zebra tint, and the pattern
        // alternates from there.
        bool zebra = false;
        foreach (var linha in r.Linhas)
        {
            var l = t.AddRow();
            l.BottomPadding = l.TopPadding = Unit.FromPoint(2);
            l.Borders.Bottom.Width = 0.4;
            l.Borders.Bottom.Color = CinzaLinha;
            if (zebra) l.Shading.Color = Zebra;
            zebra = !zebra;
            // Cells use Relatorio.Exibir for display formatting, while the CSV uses Relatorio.Csv.
            for (int i = 0; i < r.Colunas.Count; i++)
                l.Cells[i].AddParagraph(Relatorio.Exibir(linha[i], r.Colunas[i].Formato));
        }

        // linha-total
        if (r is RelatorioComGrafico com2 && com2.LinhaTotal != null)
        {
            // LinhaTotal is read by column index up to Colunas.Count. Its bold cells and green top
            // border set it apart from the last data row.
            var total = t.AddRow();
            total.BottomPadding = total.TopPadding = Unit.FromPoint(3);
            total.Borders.Top.Width = 1;
            total.Borders.Top.Color = Verde;
            total.Shading.Color = new Color(0xE5, 0xF5, 0xE8);
            for (int i = 0; i < r.Colunas.Count; i++)
                total.Cells[i].AddParagraph(Relatorio.Exibir(com2.LinhaTotal[i], r.Colunas[i].Formato)).Format.Font.Bold = true;
        }

        // With no data rows the table still shows its header, and this message follows it.
        if (r.Linhas.Count == 0)
        {
            var vazio = secao.AddParagraph("Nenhum registro no período.");
            vazio.Format.Font.Color = CinzaTexto;
            vazio.Format.SpaceBefore = Unit.FromPoint(10);
        }

        // ---------- resumo
        if (r.Resumo.Count > 0)
        {
            var rt = secao.AddParagraph("Resumo");
            rt.Format.Font.Size = 11;
            rt.Format.Font.Bold = true;
            rt.Format.SpaceBefore = Unit.FromPoint(14);
            rt.Format.SpaceAfter = Unit.FromPoint(4);
            // Keeps the "Resumo" heading on the same page as the first row of its table.
            rt.Format.KeepWithNext = true;
            var resumo = secao.AddTable();
            resumo.AddColumn(Unit.FromCentimeter(6));
            resumo.AddColumn(Unit.FromCentimeter(8));
            // Each pair becomes a row with the label in grey and the value in bold, in a fixed 6 +
            // 8 cm table regardless of orientation.
            foreach (var (k, v) in r.Resumo)
            {
                var linha = resumo.AddRow();
                linha.KeepWith = 0;
                linha.Cells[0].AddParagraph(k).Format.Font.Color = CinzaTexto;
                linha.Cells[1].AddParagraph(v).Format.Font.Bold = true;
            }
        }

        // ---------- rodapé (página X de Y)
        var rodape = secao.Footers.Primary.AddParagraph();
        rodape.Format.Font.Size = 7;
        rodape.Format.Font.Color = CinzaTexto;
        // A right-aligned tab stop at the full usable width pushes the page counter to the right
        // margin, while the title stays at the left.
        rodape.Format.AddTabStop(Unit.FromCentimeter(largura), TabAlignment.Right);
        rodape.AddText($"{r.Titulo} — {Edicao.Atual.Nome}");
        rodape.AddTab();
        rodape.AddText("Página ");
        // The page number and page count are fields that are filled in at render time.
        rodape.AddPageField();
        rodape.AddText(" de ");
        rodape.AddNumPagesField();

        return doc;
    }

    // Gráfico de colunas verde logo abaixo do título do relatório. Séries longas
    // mostram um rótulo a cada 2 ou 3 para não virar borrão.
    static void Grafico(Section sec, RelatorioComGrafico r, double larguraUtil)
    {
        var rotulo = sec.AddParagraph(r.TituloGrafico);
        rotulo.Format.Font.Size = 10;
        rotulo.Format.Font.Bold = true;
        rotulo.Format.SpaceAfter = Unit.FromPoint(4);
        // Keeps the chart title on the same page as the chart.
        rotulo.Format.KeepWithNext = true;

        var g = sec.AddChart(ChartType.Column2D);
        g.Width = Unit.FromCentimeter(larguraUtil);
        g.Height = Unit.FromCentimeter(5.5);
        // When there are more than 20 bars, the smaller 5.5 pt font is used.
        g.Format.Font.Size = r.Grafico.Count > 20 ? 5.5 : 7;

        var serie = g.SeriesCollection.AddSeries();
        serie.Add(r.Grafico.Select(p => (double)p.Valor).ToArray());
        serie.FillFormat.Color = Verde;
        serie.LineFormat.Visible = false;

        var eixoX = g.XValues.AddXSeries();
        // More than 31 points shows every third label, 17 to 31 points shows every second, and up
        // to 16 shows all of them. With 31 points the step is 2, so sixteen labels remain, at
        // indexes 0, 2, …, 30.
        int pular = r.Grafico.Count > 31 ? 3 : r.Grafico.Count > 16 ? 2 : 1;
        // Skipped points get an empty label rather than being dropped, so the X series stays the
        // same length as the value series.
        eixoX.Add(r.Grafico.Select((p, i) => i % pular == 0 ? p.Rotulo : "").ToArray());

        g.XAxis.MajorTickMark = TickMarkType.None;
        g.XAxis.LineFormat.Color = CinzaLinha;
        g.YAxis.MajorTickMark = TickMarkType.None;
        g.YAxis.HasMajorGridlines = true;
        g.YAxis.MajorGridlines.LineFormat.Color = CinzaLinha;
        g.YAxis.MajorGridlines.LineFormat.Width = 0.5;
        g.YAxis.LineFormat.Visible = false;
        g.YAxis.TickLabels.Format = "#,##0";
        g.PlotArea.LineFormat.Visible = false;

        // This paragraph adds space between the chart and the table that follows.
        sec.AddParagraph().Format.SpaceAfter = Unit.FromPoint(10);
    }

    // A marca do sistema vai embutida no assembly (relatorio.marca.png). PDFSharp
    // aceita "base64:" + PNG no AddImage, então o caminho é virtual — sem
    // arquivo em disco.
    static string? _logo;
    static string? Logo()
    {
        // Later calls return the cached string. A missing resource returns null and is not cached,
        // so each call looks it up again.
        if (_logo != null) return _logo;
        using var stream = typeof(ExportadorPdf).Assembly.GetManifestResourceStream("relatorio.marca.png");
        if (stream == null) return null;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return _logo = "base64:" + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Inteiro, Quantidade, Moeda and Percentual align right; all other formats align left.
    /// </summary>
    static bool Direita(Formato f) => f is Formato.Inteiro or Formato.Quantidade or Formato.Moeda or Formato.Percentual;

    /// <summary>Resolve as fontes da pasta de fontes do Windows.</summary>
    private sealed class FontesWindows : PdfSharp.Fonts.IFontResolver
    {
        private static readonly string Pasta =
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

        // Segoe UI primeiro (identidade do relatório); Arial como reserva.
        private static readonly (string Chave, string[] Arquivos)[] Faces =
        {
            ("SC#Regular",    new[] { "segoeui.ttf",  "arial.ttf"  }),
            ("SC#Bold",       new[] { "segoeuib.ttf", "arialbd.ttf" }),
            ("SC#Italic",     new[] { "segoeuii.ttf", "ariali.ttf" }),
            ("SC#BoldItalic", new[] { "segoeuiz.ttf", "arialbi.ttf" }),
        };

        /// <summary>
        /// Every requested family, including the Segoe UI set on Normal, maps to one of the four
        /// keys, so only bold and italic decide the face.
        /// </summary>
        public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            // a família pedida é ignorada; o estilo vai embutido na chave
            var chave = isBold
                ? (isItalic ? "SC#BoldItalic" : "SC#Bold")
                : (isItalic ? "SC#Italic" : "SC#Regular");
            return new PdfSharp.Fonts.FontResolverInfo(chave);
        }

        public byte[] GetFont(string faceName)
        {
            // An unknown face name makes FirstOrDefault return a default tuple whose Arquivos is
            // null, and in that case the Regular file list is used.
            var face = Faces.FirstOrDefault(f => f.Chave == faceName).Arquivos ?? Faces[0].Arquivos;
            // Files are tried in order, with the Segoe UI file first and the Arial file as the
            // fallback.
            foreach (var arquivo in face)
            {
                var caminho = Path.Combine(Pasta, arquivo);
                if (File.Exists(caminho)) return File.ReadAllBytes(caminho);
            }
            // If neither file exists in Pasta, rendering stops with this exception.
            throw new FileNotFoundException($"Nenhuma fonte (Segoe UI/Arial) encontrada em {Pasta}");
        }
    }
}
