/*
 * Builds a landscape A4 PDF of the fuel movement book (LMC) with MigraDoc, one section per
 * LmcPagina. Salvar rejects an empty page list, prepares fonts and the default style, has Pagina
 * lay out each day's sheet, then renders and saves the file. Each sheet has a header box, four
 * numbered tables (opening stock, receipts, sales per nozzle, closing), a lettered A–F balance,
 * observations, a status line, signature lines and a footer. The table helpers share one layout: a
 * repeating green heading row, body rows, and a shaded total row whose value sits in the last
 * column. Quantities are formatted in pt-BR with three decimals.
 */
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>PDF do LMC — layout em paisagem, formato "folha de registro" (tabelas, totais, assinaturas).</summary>
public static class PostoLmcPdf
{
    /// <summary>
    /// Every date and number on the sheet is formatted with this culture, so output does not depend
    /// on the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Color Verde = new(0x15, 0x80, 0x3d);
    private static readonly Color VerdeSuave = new(0xe5, 0xf5, 0xe8);
    private static readonly Color Cinza = new(0x6b, 0x72, 0x80);
    private static readonly Color Linha = new(0xc8, 0xcd, 0xd2);
    private static readonly Color Vermelho = new(0xb9, 0x1c, 0x1c);

    public static void Salvar(IReadOnlyList<LmcPagina> paginas, string caminho, string empresa, string cnpj, string geradoPor)
    {
        // The check runs before any document is built, so an empty period writes no file.
        if (paginas.Count == 0) throw new RegraNegocioException("Nenhuma página do LMC no período.");
        Relatorios.ExportadorPdf.GarantirFontes();
        var doc = new Document();
        doc.Info.Title = "LMC — Livro de Movimentação de Combustíveis";
        doc.Info.Author = "Obveria Commerce";
        var estilo = doc.Styles["Normal"]!;
        estilo.Font.Name = "Segoe UI";
        estilo.Font.Size = Unit.FromPoint(8.5);

        // Each page becomes its own section, so each product/day starts on a new sheet and gets
        // its own footer.
        foreach (var p in paginas) Pagina(doc, p, empresa, cnpj, geradoPor);

        var renderer = new PdfDocumentRenderer { Document = doc };
        // RenderDocument must run before PdfDocument is read; saving happens only after the whole
        // document is laid out.
        renderer.RenderDocument();
        renderer.PdfDocument.Save(caminho);
    }

    private static void Pagina(Document doc, LmcPagina p, string empresa, string cnpj, string geradoPor)
    {
        var sec = doc.AddSection();
        sec.PageSetup.PageFormat = PageFormat.A4;
        sec.PageSetup.Orientation = Orientation.Landscape;
        sec.PageSetup.RightMargin = sec.PageSetup.LeftMargin = Unit.FromCentimeter(1.5);
        sec.PageSetup.TopMargin = Unit.FromCentimeter(1.3);
        sec.PageSetup.BottomMargin = Unit.FromCentimeter(1.6);

        // Cabeçalho do talão (tabela com borda).
        var cab = sec.AddTable();
        cab.Borders.Width = 0.8; cab.Borders.Color = Verde;
        cab.AddColumn(Unit.FromCentimeter(12.5));
        cab.AddColumn(Unit.FromCentimeter(5.5));
        var r0 = cab.AddRow();
        r0.TopPadding = r0.BottomPadding = Unit.FromPoint(4);
        var esq = r0.Cells[0];
        var t0 = esq.AddParagraph("LIVRO DE MOVIMENTAÇÃO DE COMBUSTÍVEIS — LMC");
        t0.Format.Font.Size = 13; t0.Format.Font.Bold = true; t0.Format.Font.Color = Verde;
        // A blank company falls back to a fixed name, and the CNPJ part is left out when blank.
        esq.AddParagraph((string.IsNullOrWhiteSpace(empresa) ? "Obveria Commerce" : empresa) + (string.IsNullOrWhiteSpace(cnpj) ? "" : "   ·   CNPJ " + cnpj))
            .Format.Font.Size = 9;
        var dir = r0.Cells[1];
        var td = dir.AddParagraph("Data: " + p.Data.ToString("dd/MM/yyyy", PtBr));
        td.Format.Font.Bold = true; td.Format.Font.Size = 11; td.Format.Alignment = ParagraphAlignment.Right;
        // Upper-cases only the first letter of the pt-BR weekday name, for example "segunda-feira"
        // becomes "Segunda-feira".
        var dow = dir.AddParagraph($"{char.ToUpper(p.Data.ToString("dddd", PtBr)[0])}{p.Data.ToString("dddd", PtBr)[1..]}");
        dow.Format.Alignment = ParagraphAlignment.Right; dow.Format.Font.Color = Cinza;

        var r1 = cab.AddRow();
        r1.Shading.Color = VerdeSuave;
        r1.TopPadding = r1.BottomPadding = Unit.FromPoint(3);
        var c1 = r1.Cells[0].AddParagraph();
        c1.AddFormattedText("Produto: ", TextFormat.Bold);
        c1.AddText($"{p.Produto} ({p.Unidade})");
        var c2 = r1.Cells[1].AddParagraph();
        c2.AddFormattedText("Código ANP: ", TextFormat.Bold);
        c2.AddText(p.CodigoAnp ?? "não informado");
        c2.Format.Alignment = ParagraphAlignment.Right;

        // 1. ABERTURA
        Titulo(sec, "1. Estoque de abertura (medição física no início do dia)");
        var tAb = Tabela(sec, [("Tanque", 3, false), ("Capacidade", 4, true), ("Origem", 6.5, false), ("Volume de abertura", 4.5, true)]);
        foreach (var t in p.Tanques)
            AdicionarLinha(tAb, $"{t.Numero}", Q(t.Capacidade), t.OrigemAbertura, t.Abertura is { } v ? Q(v) : "—");
        if (p.Tanques.Count == 0) Vazio(tAb, "Nenhum tanque cadastrado para este produto.");
        Total(tAb, "Estoque de abertura", p.AberturaExibicao);

        // 2. ENTRADAS
        Titulo(sec, "2. Volume recebido no dia (entradas por nota fiscal)");
        var tEn = Tabela(sec, [("Hora", 2.5, false), ("Nota / documento", 5, false), ("Fornecedor", 6, false), ("Volume", 4.5, true)]);
        // CriadoEm is relabelled as UTC without shifting its value, then converted to the
        // machine's local time. Only hour and minute are shown.
        foreach (var e in p.Entradas)
            AdicionarLinha(tEn, DateTime.SpecifyKind(e.CriadoEm, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", PtBr), e.Documento ?? "—", e.Fornecedor ?? "—", Q(e.Volume));
        if (p.Entradas.Count == 0) Vazio(tEn, "Nenhum recebimento no dia.");
        Total(tEn, "Total recebido", Q(p.VolumeRecebido));

        // 3. VENDAS
        Titulo(sec, "3. Volume vendido no dia (encerrantes por bico)");
        var tVe = Tabela(sec, [("Bico", 1.6, false), ("Tanque", 1.7, false), ("Encerrante abertura", 3.9, true), ("Encerrante fechamento", 3.9, true), ("Aferição", 2.8, true), ("Vendas", 4.1, true)]);
        foreach (var b in p.Bicos)
            AdicionarLinha(tVe, $"{b.Bico}", $"{b.Tanque}", Q(b.EncerranteAbertura), Q(b.EncerranteFechamento), Q(b.Afericao), Q(b.Vendas));
        if (p.Bicos.Count == 0) Vazio(tVe, "Nenhum bico cadastrado para este produto.");
        // The totals row merges cells 0–3 (MergeRight = 3 on six columns), leaving cell 4 for the
        // calibration total and cell 5 for sales.
        var rt = tVe.AddRow();
        rt.Shading.Color = VerdeSuave;
        rt.Cells[0].MergeRight = 3;
        rt.Cells[0].AddParagraph("Totais").Format.Font.Bold = true;
        Negrito(rt.Cells[4], Q(p.Afericoes));
        Negrito(rt.Cells[5], Q(p.VolumeVendido));

        // 4. FECHAMENTO + BALANÇO
        Titulo(sec, "4. Estoque de fechamento e perdas/sobras");
        var tFe = Tabela(sec, [("Tanque", 3, false), ("Capacidade", 4, true), ("Medição de fechamento", 11, true)]);
        foreach (var t in p.Tanques)
            AdicionarLinha(tFe, $"{t.Numero}", Q(t.Capacidade), t.Fechamento is { } v ? Q(v) : "não medido");

        // This empty paragraph only adds spacing between the closing table and the balance table
        // below it.
        var porto = sec.AddParagraph(); porto.Format.SpaceAfter = Unit.FromPoint(4);
        var res = sec.AddTable();
        res.Borders.Width = 0.5; res.Borders.Color = Linha;
        res.AddColumn(Unit.FromCentimeter(12));
        res.AddColumn(Unit.FromCentimeter(6)).Format.Alignment = ParagraphAlignment.Right;
        res.Rows.LeftIndent = 0;
        // Appends one row to the balance table. When destaque is set, the row is shaded and its
        // label bold. A colour, when given, applies only to the value. The value is always bold.
        void FSv(string rotulo, string valor, bool destaque = false, Color? cor = null)
        {
            var r = res.AddRow();
            r.TopPadding = r.BottomPadding = Unit.FromPoint(2.5);
            if (destaque) r.Shading.Color = VerdeSuave;
            r.Cells[0].AddParagraph(rotulo).Format.Font.Bold = destaque;
            var v = r.Cells[1].AddParagraph(valor);
            v.Format.Font.Bold = true;
            if (cor is { } c) v.Format.Font.Color = c;
        }
        FSv("(A) Estoque de abertura", p.AberturaExibicao);
        FSv("(B) Volume recebido", Q(p.VolumeRecebido));
        FSv("(C) Volume vendido (encerrantes − aferições)", Q(p.VolumeVendido));
        // The book stock is shown in red when the page flags it as negative.
        FSv("(D) Estoque escritural = A + B − C", p.EscrituralExibicao, true, p.EscrituralNegativo ? Vermelho : null);
        FSv("(E) Estoque de fechamento (medição)", p.EstoqueFechamento is { } ef ? Q(ef) : "pendente");
        // Sinal always writes an explicit sign, so a loss of 12.3 prints "-12,300" and a gain
        // "+12,300". With no value the row shows a dash.
        FSv("(F) Perdas (−) / Sobras (+) = E − D",
            p.PerdasSobras is { } ps ? Sinal(ps) : "—", true, p.ForaTolerancia ? Vermelho : null);
        FSv("% sobre o volume vendido",
            p.Percentual is { } pc ? pc.ToString("+0.00;-0.00;0.00", PtBr) + "%" : "—", false, p.ForaTolerancia ? Vermelho : null);
        FSv("Tolerância configurada", p.Tolerancia.ToString("N2", PtBr) + "%");

        // Observações (avisos + observação do operador).
        Titulo(sec, "Observações");
        // Order in the box: the operator's note first, then the page warnings, then at most one
        // opening-stock notice. A fully pending opening takes precedence over an incomplete one.
        var obs = new List<string>();
        if (!string.IsNullOrWhiteSpace(p.Observacao)) obs.Add(p.Observacao);
        obs.AddRange(p.Avisos);
        if (p.AberturaPendente)
            obs.Add("Estoque de abertura pendente: nenhum tanque tem medição de abertura (nem fechamento do dia anterior); escritural e perdas/sobras ficam sem valor.");
        else if (!p.AberturaCompleta)
            obs.Add("* Estoque de abertura incompleto: falta medição de algum tanque.");
        // All notes share one bordered paragraph separated by line breaks. With no notes it shows
        // a dash.
        var ob = sec.AddParagraph(obs.Count == 0 ? "—" : string.Join("\n", obs));
        ob.Format.Borders.Width = 0.5; ob.Format.Borders.Color = Linha;
        ob.Format.Borders.Distance = Unit.FromPoint(4); ob.Format.SpaceAfter = Unit.FromPoint(10);

        // For a closed page, a missing FechadoEm leaves the date out and a null FechadoPor leaves
        // out the " por" part. An open page is marked as a draft in red.
        var st = sec.AddParagraph(p.Fechado
                ? "Página FECHADA em "
                  + (p.FechadoEm is { } fe ? DateTime.SpecifyKind(fe, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr) : "")
                  + (p.FechadoPor == null ? "" : " por " + p.FechadoPor)
                : "Página ABERTA (rascunho — os valores ainda podem mudar)");
        st.Format.Font.Bold = true; st.Format.Font.Color = p.Fechado ? Verde : Vermelho; st.Format.SpaceBefore = Unit.FromPoint(6);

        // Linhas de assinatura.
        sec.AddParagraph().Format.SpaceBefore = Unit.FromCentimeter(1.4);
        var assinaturas = sec.AddTable();
        assinaturas.AddColumn(Unit.FromCentimeter(8.5)); assinaturas.AddColumn(Unit.FromCentimeter(1)); assinaturas.AddColumn(Unit.FromCentimeter(8.5));
        var ra = assinaturas.AddRow();
        ra.TopPadding = Unit.FromPoint(3);
        // Only columns 0 and 2 get a top border, which draws the signature line. Column 1 is a 1
        // cm gap between them.
        foreach (var (col, rotulo) in new[] { (0, "Responsável pelo posto"), (2, "Conferido por") })
        {
            ra.Cells[col].Borders.Top.Width = 0.6;
            var par = ra.Cells[col].AddParagraph(rotulo);
            par.Format.Alignment = ParagraphAlignment.Center;
            par.Format.Font.Color = Cinza;
        }

        // Rodapé com produto/data para leitura em pilha.
        var f = sec.Footers.Primary.AddParagraph();
        f.Format.Font.Size = 7; f.Format.Font.Color = Cinza;
        // The right-aligned tab at 18 cm pushes "Folha N" to the right edge of the footer line.
        f.Format.AddTabStop(Unit.FromCentimeter(18), TabAlignment.Right);
        f.AddText($"LMC · {p.Produto} · {p.Data:dd/MM/yyyy} — Obveria Commerce" +
                  (string.IsNullOrWhiteSpace(geradoPor) ? "" : " · emitido por " + geradoPor) +
                  " em " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr) + ". Confira os requisitos da regulamentação ANP vigente.");
        f.AddTab();
        f.AddText("Folha ");
        f.AddPageField();
    }

    // ---------- Helpers ----------

    private static void Titulo(Section sec, string texto)
    {
        var p = sec.AddParagraph(texto);
        p.Format.Font.Bold = true; p.Format.Font.Size = 9.5; p.Format.Font.Color = Verde;
        p.Format.SpaceBefore = Unit.FromPoint(10); p.Format.SpaceAfter = Unit.FromPoint(3);
        // KeepWithNext keeps the section title on the same sheet as the table that follows it.
        p.Format.KeepWithNext = true;
    }

    /// <summary>
    /// Creates a bordered table from (title, width in cm, right-aligned) tuples and adds its
    /// heading row. The caller then adds body rows.
    /// </summary>
    private static Table Tabela(Section sec, (string Titulo, double Cm, bool Direita)[] colunas)
    {
        var t = sec.AddTable();
        t.Borders.Width = 0.5; t.Borders.Color = Linha;
        foreach (var c in colunas)
        {
            var col = t.AddColumn(Unit.FromCentimeter(c.Cm));
            col.Format.Alignment = c.Direita ? ParagraphAlignment.Right : ParagraphAlignment.Left;
            col.LeftPadding = col.RightPadding = Unit.FromPoint(4);
        }
        var head = t.AddRow();
        // HeadingFormat makes MigraDoc repeat this row at the top of each sheet a table breaks
        // onto.
        head.HeadingFormat = true;
        head.Shading.Color = Verde;
        head.TopPadding = head.BottomPadding = Unit.FromPoint(2.5);
        for (int i = 0; i < colunas.Length; i++)
        {
            var ph = head.Cells[i].AddParagraph(colunas[i].Titulo.ToUpperInvariant());
            ph.Format.Font.Bold = true; ph.Format.Font.Size = 7; ph.Format.Font.Color = Colors.White;
        }
        return t;
    }

    private static void AdicionarLinha(Table t, params string[] valores)
    {
        var r = t.AddRow();
        r.TopPadding = r.BottomPadding = Unit.FromPoint(2);
        // Values fill cells from left to right. Passing fewer values than columns leaves the
        // trailing cells empty.
        for (int i = 0; i < valores.Length; i++) r.Cells[i].AddParagraph(valores[i]);
    }

    private static void Vazio(Table t, string texto)
    {
        var r = t.AddRow();
        // MergeRight = column count − 1 spans the whole row, for example 3 on a four-column table.
        r.Cells[0].MergeRight = t.Columns.Count - 1;
        var p = r.Cells[0].AddParagraph(texto);
        p.Format.Font.Color = Cinza;
        p.Format.Alignment = ParagraphAlignment.Left;
    }

    private static void Total(Table t, string rotulo, string valor)
    {
        var r = t.AddRow();
        r.Shading.Color = VerdeSuave;
        // Merges every column except the last one for the label. On four columns, MergeRight = 2
        // covers cells 0–2 and the value goes in cell 3.
        r.Cells[0].MergeRight = t.Columns.Count - 2;
        var p = r.Cells[0].AddParagraph(rotulo);
        p.Format.Font.Bold = true; p.Format.Alignment = ParagraphAlignment.Left;
        Negrito(r.Cells[t.Columns.Count - 1], valor);
    }

    private static void Negrito(Cell c, string texto)
    {
        var p = c.AddParagraph(texto);
        p.Format.Font.Bold = true; p.Format.Alignment = ParagraphAlignment.Right;
    }

    /// <summary>
    /// Thousands dot, decimal comma and three decimals, so 1234.5 prints "1.234,500" and 0 prints
    /// "0,000".
    /// </summary>
    private static string Q(decimal v) => v.ToString("#,##0.000", PtBr);
    /// <summary>
    /// The third section of the format applies to zero, so zero prints "0,000" without a sign.
    /// </summary>
    private static string Sinal(decimal v) => v.ToString("+#,##0.000;-#,##0.000;0.000", PtBr);
}
