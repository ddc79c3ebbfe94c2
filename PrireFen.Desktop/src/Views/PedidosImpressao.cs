/*
 * Builds and prints a non-fiscal receipt for an order in one of two layouts. ImprimirAsync loads
 * the order and the configuration on a thread-pool thread, rejects a missing order or one with
 * only cancelled items, then calls Imprimir. Imprimir picks the print queue, builds a FlowDocument
 * through Conferencia or ViaPedido from the P, Linha, Novo and Hora helpers, sizes it to receipt
 * width and sends it. Failures come back as a message string rather than as exceptions, and a
 * successful print is written to the audit log in the background.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Controles = System.Windows.Controls;
using static PrireFen.Dados.Banco;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Impressão gerencial do pedido, em duas vias, nenhuma delas documento fiscal:
/// - Conferência: itens agrupados e totais, para o cliente conferir antes de pagar.
/// - Pedido: o ticket da casa, com identificação, itens, observações e entrega.
///
/// A fila é a da impressora de cupom (<see cref="Config.ImpressoraCupom"/>);
/// sem ela, a padrão do Windows.
/// </summary>
public static class PedidosImpressao
{
    /// <summary>
    /// Chooses which document Imprimir builds, and with it the job name and the audit text.
    /// </summary>
    public enum Modelo { Conferencia, Pedido }

    /// <summary>
    /// A fixed pt-BR culture makes amounts use comma decimals and dates read dd/MM/yyyy whatever
    /// the machine's culture.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    /// <summary>Envia o pedido para a impressão escolhida; devolve o erro para o caixa.</summary>
    public static async Task<string?> ImprimirAsync(int pedidoId, Modelo modelo)
    {
        // Returns null on success or a message for the cashier; exceptions from loading are caught
        // below and reported as text.
        try
        {
            // Leitura em segundo plano; a configuração é lida a cada impressão,
            // junto do pedido.
            var (p, cfg) = await Task.Run(() => (new PedidoServico().Obter(pedidoId),
                new PrireFen.Dados.Servicos.ConfiguracaoServico().Todas()));
            if (p == null)
                return "Pedido não encontrado.";
            // An order whose items are all cancelled counts as empty, which matches the filter
            // both layouts apply when listing items.
            if (!p.Itens.Any(i => i.Status != StatusItemPedido.Cancelado))
                return "O pedido não tem itens.";
            var erro = Imprimir(p, modelo, cfg);
            if (erro == null)
            {
                // A impressão fica registrada na auditoria.
                var uid = Sessao.Usuario?.Id;
                var detalhe = $"{PedidoTexto.Rotulo(p)} · {p.Total:N2}";
                // The user id and the label are captured before the fire-and-forget task starts,
                // and audit exceptions are swallowed, so a failed audit write cannot turn a
                // successful print into an error.
                _ = Task.Run(() => { try { Auditoria.Registrar(uid,
                    modelo == Modelo.Conferencia ? "Conferência impressa" : "Pedido impresso",
                    detalhe, "Desktop"); } catch { } });
            }
            return erro;
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps nested exceptions so the caller sees the innermost cause.
            return ex.GetBaseException().Message;
        }
    }

    private static string? Imprimir(Pedido p, Modelo modelo,
        IReadOnlyDictionary<string, string> cfg)
    {
        // Missing keys and null values both read as an empty string, so the layouts only need
        // blank checks.
        string V(string k) => cfg.TryGetValue(k, out var v) ? v ?? "" : "";

        try
        {
            // A blank printer setting falls back to the Windows default queue; a failure to open a
            // named queue is returned as the message.
            var impressora = Config.ImpressoraCupom;
            using var servidor = new LocalPrintServer();
            var fila = string.IsNullOrWhiteSpace(impressora)
                ? LocalPrintServer.GetDefaultPrintQueue()
                : servidor.GetPrintQueue(impressora);

            // The dialog is not shown here; it supplies the printable area and PrintDocument for
            // the chosen queue.
            var dlg = new Controles.PrintDialog { PrintQueue = fila };
            var documento = modelo == Modelo.Conferencia
                ? Conferencia(p, V("empresa.nome"), V("empresa.telefone"))
                : ViaPedido(p, V("empresa.nome"));
            // 72 mm de área impressa, em unidades WPF.
            documento.PageWidth = Math.Min(dlg.PrintableAreaWidth, 272.12598425196853);
            documento.PagePadding = new Thickness(4);
            // A ColumnWidth equal to the page width keeps the document in one column; the width is
            // 72 × 96 / 25.4 ≈ 272.13 units, or less if the printable area is narrower.
            documento.ColumnWidth = documento.PageWidth;
            // The job name is the layout word followed by the order label.
            dlg.PrintDocument(((IDocumentPaginatorSource)documento).DocumentPaginator,
                (modelo == Modelo.Conferencia ? "Conferência " : "Pedido ")
                + PedidoTexto.Rotulo(p));
            return null;
        }
        catch (Exception ex)
        {
            return ex.GetBaseException().Message;
        }
    }

    // ----- blocos do documento -----

    private static Paragraph P(string texto, bool negrito = false,
        TextAlignment al = TextAlignment.Left, double tam = 10.5) =>
        new(new Run(texto)) { FontWeight = negrito ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = al, FontSize = tam, Margin = new Thickness(0) };

    /// <summary>
    /// A 40-dash rule, used as a separator and also inside the totals table.
    /// </summary>
    private static Paragraph Linha() => P(new string('-', 40));

    /// <summary>
    /// The monospaced font keeps dashes and the indented quantity lines aligned; P still sets each
    /// paragraph's size itself.
    /// </summary>
    private static FlowDocument Novo() => new()
    {
        FontFamily = new FontFamily("Consolas"), FontSize = 10.5, TextAlignment = TextAlignment.Left
    };

    // Horário local de exibição: UTC no armazenamento, local só no papel.
    private static string Hora(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr);

    // ----- via de conferência (itens + totais) -----

    private static FlowDocument Conferencia(Pedido p, string empresa, string telefone)
    {
        var doc = Novo();
        // Without a configured company name, the header falls back to a fixed name.
        doc.Blocks.Add(P(string.IsNullOrWhiteSpace(empresa) ? "Obveria Commerce" : empresa,
            true, TextAlignment.Center, 13));
        if (!string.IsNullOrWhiteSpace(telefone))
            doc.Blocks.Add(P(telefone, false, TextAlignment.Center));
        doc.Blocks.Add(Linha());
        doc.Blocks.Add(P("CONFERÊNCIA DE CONSUMO", true, TextAlignment.Center));
        doc.Blocks.Add(P(PedidoTexto.Rotulo(p).ToUpperInvariant(), true, TextAlignment.Center, 15));
        doc.Blocks.Add(P($"Aberto em {Hora(p.CriadoEm)}"));
        doc.Blocks.Add(P($"Impresso em {DateTime.Now.ToString("dd/MM/yyyy HH:mm", PtBr)}"));
        if (!string.IsNullOrWhiteSpace(p.ClienteNome))
            doc.Blocks.Add(P($"Cliente: {p.ClienteNome}"));
        doc.Blocks.Add(Linha());
        // Two proportional columns at 3 to 1.3: label or description on the left, right-aligned
        // amount on the right.
        var tabela = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        tabela.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        tabela.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
        var grupo = new TableRowGroup();

        // Adds a label and amount row to the same group, so totals follow the item rows in call
        // order.
        void Valor(string rotulo, decimal valor, bool negrito = false)
        {
            var linha = new TableRow();
            linha.Cells.Add(new TableCell(P(rotulo, negrito)));
            linha.Cells.Add(new TableCell(P(valor.ToString("N2", PtBr), negrito, TextAlignment.Right)));
            grupo.Rows.Add(linha);
        }

        // Non-cancelled items merge when product, description, unit price and unit all match; for
        // example, lines of 1 and 2 units at 5,00 print once as 3 un x 5,00 with the sum of their
        // Total fields.
        foreach (var item in p.Itens.Where(i => i.Status != StatusItemPedido.Cancelado)
                     .GroupBy(i => new { i.ProdutoId, i.Descricao, i.PrecoUnitario, i.Unidade }))
        {
            var qtd = item.Sum(i => i.Quantidade);
            var desc = new TableRow();
            desc.Cells.Add(new TableCell(P(item.Key.Descricao)) { ColumnSpan = 2 });
            grupo.Rows.Add(desc);
            var det = new TableRow();
            // 0.### drops trailing zeros, so 1.5 prints as 1,5; the unit price keeps two to four
            // decimals.
            det.Cells.Add(new TableCell(P($"  {qtd.ToString("0.###", PtBr)} {item.Key.Unidade} x {item.Key.PrecoUnitario.ToString("#,##0.00##", PtBr)}")));
            det.Cells.Add(new TableCell(P(item.Sum(i => i.Total).ToString("N2", PtBr), false, TextAlignment.Right)));
            grupo.Rows.Add(det);
        }

        var fim = new TableRow();
        fim.Cells.Add(new TableCell(Linha()) { ColumnSpan = 2 });
        grupo.Rows.Add(fim);
        // Subtotal appears only when a fee or discount makes it differ from the total, and the
        // discount prints as a negative amount.
        if (p.TaxaEntrega > 0 || p.Desconto > 0)
            Valor("Subtotal", p.TotalItens, false);
        if (p.TaxaEntrega > 0)
            Valor("Taxa de entrega", p.TaxaEntrega, false);
        if (p.Desconto > 0)
            Valor("Desconto", -p.Desconto, false);
        // TOTAL is the stored p.Total, not a sum of the rows above.
        Valor("TOTAL R$", p.Total, true);
        tabela.RowGroups.Add(grupo);
        doc.Blocks.Add(tabela);
        doc.Blocks.Add(Linha());
        doc.Blocks.Add(P("Confira os itens antes de pagar.", false, TextAlignment.Center));
        doc.Blocks.Add(P("NÃO É DOCUMENTO FISCAL", true, TextAlignment.Center, 9));
        return doc;
    }

    // ----- via da casa (ticket) -----

    private static FlowDocument ViaPedido(Pedido p, string empresa)
    {
        var doc = Novo();
        if (!string.IsNullOrWhiteSpace(empresa))
            doc.Blocks.Add(P(empresa, false, TextAlignment.Center));
        doc.Blocks.Add(P(PedidoTexto.Tipo(p.Tipo).ToUpperInvariant(), true, TextAlignment.Center, 12));
        // Table and tab orders show their identifier, or the id when there is none; delivery shows
        // #id; other types show the pickup number when set, otherwise #id.
        var identificador = p.Tipo is TipoPedido.Mesa or TipoPedido.Comanda
            ? (p.Identificador ?? p.Id.ToString())
            : p.Tipo == TipoPedido.Delivery ? "#" + p.Id : (p.Senha != null ? $"SENHA {p.Senha}" : "#" + p.Id);
        doc.Blocks.Add(P(identificador, true, TextAlignment.Center, 22));
        doc.Blocks.Add(P($"{Hora(p.CriadoEm)}   pedido nº {p.Id}"));
        // PrevisaoEm is treated as UTC like CriadoEm and shows only the local hour and minute.
        if (p.PrevisaoEm is { } prev)
            doc.Blocks.Add(P("Previsão: " + DateTime.SpecifyKind(prev, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", PtBr), true));
        doc.Blocks.Add(Linha());
        foreach (var item in p.Itens.Where(i => i.Status != StatusItemPedido.Cancelado))
        {
            var setor = item.Setor == SetorPreparo.Nenhum ? "" : " [" + PedidoTexto.Setor(item.Setor) + "]";
            doc.Blocks.Add(P($"{item.Quantidade.ToString("0.###", PtBr)} x {item.Descricao}{setor}", true, TextAlignment.Left, 11.5));
            if (!string.IsNullOrWhiteSpace(item.Observacao))
                doc.Blocks.Add(P("   >> " + item.Observacao, false, TextAlignment.Left, 11));
        }
        if (!string.IsNullOrWhiteSpace(p.Observacao))
        {
            doc.Blocks.Add(Linha());
            doc.Blocks.Add(P("OBS: " + p.Observacao, true));
        }
        // The customer block appears for every delivery or pickup order, even when all its fields
        // are blank, and for any type that has a customer name.
        if (p.Tipo is TipoPedido.Delivery or TipoPedido.Retirada || !string.IsNullOrWhiteSpace(p.ClienteNome))
        {
            doc.Blocks.Add(Linha());
            if (!string.IsNullOrWhiteSpace(p.ClienteNome)) doc.Blocks.Add(P("Cliente: " + p.ClienteNome, true));
            if (!string.IsNullOrWhiteSpace(p.Telefone)) doc.Blocks.Add(P("Fone: " + p.Telefone));
            if (!string.IsNullOrWhiteSpace(p.Endereco)) doc.Blocks.Add(P(p.Endereco, true, TextAlignment.Left, 11.5));
            if (!string.IsNullOrWhiteSpace(p.Bairro)) doc.Blocks.Add(P("Bairro: " + p.Bairro));
            if (!string.IsNullOrWhiteSpace(p.Referencia)) doc.Blocks.Add(P("Ref.: " + p.Referencia));
            if (!string.IsNullOrWhiteSpace(p.Entregador)) doc.Blocks.Add(P("Entregador: " + p.Entregador));
        }
        doc.Blocks.Add(Linha());
        // The item subtotal prints only when there is a delivery fee; this layout never shows the
        // discount.
        if (p.TaxaEntrega > 0) doc.Blocks.Add(P("Itens: " + p.TotalItens.ToString("N2", PtBr)));
        if (p.TaxaEntrega > 0) doc.Blocks.Add(P("Taxa de entrega: " + p.TaxaEntrega.ToString("N2", PtBr)));
        doc.Blocks.Add(P("TOTAL R$ " + p.Total.ToString("N2", PtBr), true, TextAlignment.Left, 13));
        // A finalized order prints PAGO and skips both the planned payment method and the change
        // line.
        if (p.Status == StatusPedido.Finalizado)
            doc.Blocks.Add(P("*** PAGO ***", true, TextAlignment.Center, 12));
        else if (p.FormaPagamentoPrevista is { } forma)
            doc.Blocks.Add(P("Pagamento: " + FormaPagamentoTexto.Nome(forma)));
        // Change to bring is the cash amount minus the total, floored at zero; for example, 50,00
        // on a total of 42,50 prints levar 7,50.
        if (p.Status != StatusPedido.Finalizado && p.TrocoPara is { } troco)
            doc.Blocks.Add(P("Troco para " + troco.ToString("N2", PtBr) + " -> levar " + Math.Max(0, troco - p.Total).ToString("N2", PtBr), true));
        doc.Blocks.Add(P("Documento sem valor fiscal", false, TextAlignment.Center, 9));
        return doc;
    }
}
