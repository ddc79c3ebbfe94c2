using System.Globalization;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PrireFen.Dominio;

namespace PrireFen.Dados.Relatorios;

/// <summary>
/// Etiquetas de gôndola em folha A4 de 21 (3 colunas × 7 linhas de 63,5 × 38,1 mm, padrão Pimaco
/// A4260): descrição, preço de venda e códigos de cada produto, quantas cópias forem pedidas.
/// Mesmas fontes do <see cref="ExportadorPdf"/>.
/// </summary>
public static class ExportadorEtiquetas
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    // Medidas da folha, em centímetros: 3 × 6,35 + 2 vãos de 0,25 = 19,55 dos 21,0 de largura;
    // 7 × 3,81 = 26,67 dos 29,7 de altura.
    private const int Colunas = 3;
    private const double Largura = 6.35;
    private const double Altura = 3.81;
    private const double Vao = 0.25;
    private const double MargemLado = 0.725;
    private const double MargemTopo = 1.515;

    /// <summary>Grava o PDF: as cópias de cada produto em sequência, da esquerda para a direita e de cima para
    /// baixo, na ordem da lista.</summary>
    public static void Salvar(IEnumerable<(Produto Produto, int Copias)> itens, string caminho)
    {
        var etiquetas = itens.SelectMany(i => Enumerable.Repeat(i.Produto, Math.Max(0, i.Copias))).ToList();
        if (etiquetas.Count == 0) throw new RegraNegocioException("Não há etiqueta para gerar.");
        ExportadorPdf.GarantirFontes();
        var renderizador = new PdfDocumentRenderer { Document = Montar(etiquetas) };
        renderizador.RenderDocument();
        renderizador.PdfDocument.Save(caminho);
    }

    private static Document Montar(IReadOnlyList<Produto> etiquetas)
    {
        var doc = new Document();
        doc.Info.Title = "Etiquetas de gôndola";
        doc.Styles["Normal"].Font.Name = "Segoe UI";

        var secao = doc.AddSection();
        var folha = secao.PageSetup;
        folha.PageFormat = PageFormat.A4;
        folha.Orientation = Orientation.Portrait;
        folha.LeftMargin = folha.RightMargin = Unit.FromCentimeter(MargemLado);
        folha.TopMargin = Unit.FromCentimeter(MargemTopo);
        // Sete linhas cabem exatas; a oitava passa para a folha seguinte, que começa na mesma margem.
        folha.BottomMargin = Unit.FromCentimeter(1.0);

        var t = secao.AddTable();
        t.Borders.Width = 0;
        t.Rows.LeftIndent = 0;
        for (var c = 0; c < Colunas; c++)
        {
            if (c > 0) t.AddColumn(Unit.FromCentimeter(Vao));
            var coluna = t.AddColumn(Unit.FromCentimeter(Largura));
            coluna.LeftPadding = coluna.RightPadding = Unit.FromMillimeter(2);
        }

        for (var i = 0; i < etiquetas.Count; i += Colunas)
        {
            var linha = t.AddRow();
            linha.Height = Unit.FromCentimeter(Altura);
            linha.HeightRule = RowHeightRule.Exactly;
            linha.VerticalAlignment = VerticalAlignment.Center;
            for (var c = 0; c < Colunas && i + c < etiquetas.Count; c++)
                Preencher(linha.Cells[c * 2], etiquetas[i + c]);
        }
        return doc;
    }

    /// <summary>Uma etiqueta: descrição em até duas linhas, o preço em destaque (por quilo, litro... quando a
    /// unidade não é UN) e, embaixo, o código e o código de barras.</summary>
    private static void Preencher(Cell celula, Produto p)
    {
        celula.Format.Alignment = ParagraphAlignment.Center;

        // A célula tem altura fixa: descrição longa é cortada para não empurrar o preço para fora.
        var nome = p.Nome.Trim();
        if (nome.Length > 60) nome = nome[..57] + "...";
        var descricao = celula.AddParagraph(nome);
        descricao.Format.Font.Size = 9;
        descricao.Format.Font.Bold = true;

        var preco = celula.AddParagraph();
        preco.Format.SpaceBefore = Unit.FromPoint(3);
        preco.AddFormattedText("R$ ", new Font { Size = 11, Bold = true });
        preco.AddFormattedText(p.PrecoVenda.ToString("N2", PtBr), new Font { Size = 22, Bold = true });
        var unidade = (p.Unidade ?? "").Trim().ToUpperInvariant();
        if (unidade.Length > 0 && unidade != "UN")
            preco.AddFormattedText(" / " + unidade, new Font { Size = 10, Bold = true });

        var codigos = celula.AddParagraph("Cód. " + p.Codigo
            + (string.IsNullOrWhiteSpace(p.CodigoBarras) ? "" : "   " + p.CodigoBarras));
        codigos.Format.SpaceBefore = Unit.FromPoint(3);
        codigos.Format.Font.Size = 7;
    }
}
