/*
 * Prints the ticket for a kiosk order and reports any failure as text rather than throwing.
 * ImprimirAsync runs Imprimir on its own STA thread and waits at most 20 seconds. Imprimir picks
 * the configured queue, or the default one, and prints the FlowDocument built by Montar, which
 * uses Texto for each line. Configurada and NomeImpressora read the same local config to describe
 * the printer in the UI.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using static PrireFen.Dados.Banco;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Comprovante do pedido do totem: senha em destaque para o cliente, itens para o
/// operador. Usa a impressora configurada para o cupom (impressão direta no Windows)
/// ou a impressora padrão. Documento sem valor fiscal.
/// </summary>
public static class TotemImpressao
{
    /// <summary>
    /// Formats quantities and money with Brazilian separators, so 1.5 prints "1,5" and 1234.5 with
    /// N2 prints "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Há impressora de cupom configurada neste computador (vale para o PDV e o totem).</summary>
    public static bool Configurada => Config.ImprimirCupom;

    /// <summary>
    /// Only a display name. A blank setting shows a phrase for the default printer.
    /// </summary>
    public static string NomeImpressora => string.IsNullOrWhiteSpace(Config.ImpressoraCupom)
        ? "impressora padrão do Windows"
        : Config.ImpressoraCupom!;

    /// <summary>
    /// Returns null on success, otherwise a message: the base exception message or a timeout
    /// notice.
    /// </summary>
    public static async Task<string?> ImprimirAsync(Pedido pedido, string empresa)
    {
        // Asynchronous continuations keep the awaiting code from resuming on the print thread when
        // the result is set.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A dedicated thread is used because the WPF printing and document objects need a
        // single-threaded apartment.
        var thread = new Thread(() =>
        {
            try
            {
                tcs.TrySetResult(Imprimir(pedido, empresa));
            }
            catch (Exception ex)
            {
                // GetBaseException: sem isso um erro interno da impressora pode sair
                // só como a mensagem de rastreio da exceção aninhada.
                tcs.TrySetResult(ex.GetBaseException().Message);
            }
        })
        { IsBackground = true, Name = "Impressão da senha do totem" };
        // Must be set before Start, otherwise PrintDialog and FlowDocument cannot be created on
        // this thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // After 20 s the caller gets the timeout message. The background thread may keep printing,
        // and its later result is ignored.
        var pronto = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(20)));
        return pronto == tcs.Task ? await tcs.Task : "A impressora não respondeu.";
    }

    private static string? Imprimir(Pedido pedido, string empresa)
    {
        try
        {
            var nomeConfigurado = Config.ImpressoraCupom;
            using var server = new LocalPrintServer();
            // A blank configured name selects the Windows default queue.
            var fila = string.IsNullOrWhiteSpace(nomeConfigurado)
                ? LocalPrintServer.GetDefaultPrintQueue()
                : server.GetPrintQueue(nomeConfigurado);

            // The dialog is never shown. It only supplies the target queue and the printable
            // width.
            var dialogo = new PrintDialog { PrintQueue = fila };
            var doc = Montar(pedido, empresa);
            // Width is the smaller of the printable area and a fixed cap. Setting ColumnWidth to
            // the page width keeps the flow document in a single column.
            doc.PageWidth = Math.Min(dialogo.PrintableAreaWidth, 272.12598425196853);
            doc.PagePadding = new Thickness(4);
            doc.ColumnWidth = doc.PageWidth;
            // The job is named after the formatted ticket number so it can be spotted in the print
            // queue.
            dialogo.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,
                "Senha " + TotemServico.FormatarSenha(pedido.Senha));
            return null;
        }
        catch (Exception ex)
        {
            return ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Block order: header, separator, large ticket number, optional customer name and note, items
    /// table with total, then payment instructions.
    /// </summary>
    private static FlowDocument Montar(Pedido p, string empresa)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10.5,
            TextAlignment = TextAlignment.Left
        };
        // A 40-dash separator reused throughout.
        string linha = new('-', 40);

        doc.Blocks.Add(Texto(string.IsNullOrWhiteSpace(empresa) ? "Obveria Commerce" : empresa,
            negrito: true, al: TextAlignment.Center, tam: 13));
        doc.Blocks.Add(Texto("PEDIDO DO AUTOATENDIMENTO", al: TextAlignment.Center, tam: 10.5));
        // CriadoEm is treated as UTC whatever its Kind and converted to local time for printing.
        var data = DateTime.SpecifyKind(p.CriadoEm, DateTimeKind.Utc).ToLocalTime();
        doc.Blocks.Add(Texto($"{data:dd/MM/yyyy HH:mm}   Pedido nº {p.Id}", al: TextAlignment.Center, tam: 10.5));
        doc.Blocks.Add(Texto(linha, tam: 10.5));

        doc.Blocks.Add(Texto("SUA SENHA", negrito: true, al: TextAlignment.Center, tam: 12));
        doc.Blocks.Add(new Paragraph(new Run(TotemServico.FormatarSenha(p.Senha)))
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontWeight = FontWeights.Black,
            FontSize = 56,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        });

        // Name and note are printed only when not blank.
        if (!string.IsNullOrWhiteSpace(p.ClienteNome))
            doc.Blocks.Add(Texto(p.ClienteNome!, negrito: true, al: TextAlignment.Center, tam: 13));
        if (!string.IsNullOrWhiteSpace(p.Observacao))
            doc.Blocks.Add(Texto(p.Observacao!, negrito: true, al: TextAlignment.Center, tam: 10.5));

        doc.Blocks.Add(Texto(linha, tam: 10.5));

        // Star widths of 3 and 1.2 give the description about 71% of the width and the amount the
        // rest.
        var tabela = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        tabela.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        tabela.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        var grupo = new TableRowGroup();
        // Cancelled items are left off the list.
        foreach (var it in p.Itens.Where(i => i.Status != StatusItemPedido.Cancelado))
        {
            grupo.Rows.Add(new TableRow
            {
                Cells =
                {
                    new TableCell(Texto(it.Quantidade.ToString("0.###", PtBr) + "x " + it.Descricao, al: TextAlignment.Left)),
                    new TableCell(Texto(it.Total.ToString("N2", PtBr), al: TextAlignment.Right))
                }
            });
            // An item note gets its own indented row spanning both columns.
            if (!string.IsNullOrWhiteSpace(it.Observacao))
            {
                grupo.Rows.Add(new TableRow
                {
                    Cells = { new TableCell(Texto("   obs.: " + it.Observacao, al: TextAlignment.Left)) { ColumnSpan = 2 } }
                });
            }
        }
        grupo.Rows.Add(new TableRow { Cells = { new TableCell(Texto(linha)) { ColumnSpan = 2 } } });
        grupo.Rows.Add(new TableRow
        {
            Cells =
            {
                new TableCell(Texto("TOTAL R$", negrito: true, al: TextAlignment.Left, tam: 12)),
                new TableCell(Texto(p.Total.ToString("N2", PtBr), negrito: true, al: TextAlignment.Right, tam: 12))
            }
        });
        tabela.RowGroups.Add(grupo);
        doc.Blocks.Add(tabela);

        doc.Blocks.Add(Texto(linha, tam: 10.5));
        doc.Blocks.Add(Texto("PAGUE NO CAIXA", negrito: true, al: TextAlignment.Center, tam: 14));
        doc.Blocks.Add(Texto("Apresente esta senha ao atendente.", al: TextAlignment.Center, tam: 10.5));
        doc.Blocks.Add(Texto("Documento sem valor fiscal", al: TextAlignment.Center, tam: 9));

        return doc;
    }

    /// <summary>
    /// Zero margin keeps paragraphs tight on the narrow paper. Defaults are left aligned, normal
    /// weight, size 10.5.
    /// </summary>
    internal static Paragraph Texto(string texto, bool negrito = false, TextAlignment al = TextAlignment.Left, double tam = 10.5) => new Paragraph(new Run(texto))
    {
        FontWeight = negrito ? FontWeights.Bold : FontWeights.Normal,
        TextAlignment = al,
        FontSize = tam,
        Margin = new Thickness(0)
    };
}
