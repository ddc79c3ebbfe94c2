/*
 * Builds the sale receipt and the return receipt as WPF FlowDocuments and sends them to the
 * receipt printer. Imprimir and ImprimirDevolucao load their data from the services and read
 * company data from configuration. They assemble the document with the nested Construtor and hand
 * it to Enviar. Any exception becomes its innermost message, and null means the job was sent.
 * Construtor keeps one open table: Cheia and Valor add rows to it, while Linha closes it, so
 * label/value rows after a paragraph go into a new table below it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop;

/// <summary>
/// Cupom não fiscal (80 mm) da venda e comprovante de devolução, montados como
/// <see cref="FlowDocument"/> e enviados à impressora de cupom.
/// </summary>
public static class Cupom
{
    /// <summary>
    /// Character count of the dash rules drawn by Separador and by the in-table dash rows.
    /// </summary>
    private const int Largura = 40;

    /// <summary>
    /// Lists local print queue names, sorted alphabetically, for choosing the receipt printer.
    /// </summary>
    public static List<string> Impressoras()
    {
        try
        {
            // ToList runs inside the using block, so the queues are enumerated before the server
            // is disposed.
            using var srv = new System.Printing.LocalPrintServer();
            return srv.GetPrintQueues()
                      .Select(q => q.Name)
                      .OrderBy(n => n)
                      .ToList();
        }
        catch
        {
            // Any failure while listing yields an empty list instead of an exception.
            return [];
        }
    }

    /// <summary>null se imprimiu; texto do problema caso contrário.</summary>
    public static string? Imprimir(int vendaId)
    {
        try
        {
            // A missing sale comes back as null and is turned into an exception, so the catch
            // below reports it as text like any other failure.
            var dados = new VendaServico().ObterParaCupom(vendaId)
                ?? throw new InvalidOperationException("Venda não encontrada.");
            return Enviar(MontarVenda(dados, Empresa()), $"Cupom venda {vendaId}");
        }
        catch (Exception ex)
        {
            // GetBaseException returns the innermost exception, so wrapped errors (for example, an
            // unknown printer name in Enviar) show their root cause.
            return ex.GetBaseException().Message;
        }
    }

    /// <param name="abatimentoId">Devolução que abateu o fiado junto desta, se houver.</param>
    public static string? ImprimirDevolucao(int devolucaoId, int? abatimentoId = null)
    {
        try
        {
            var dados = new DevolucaoServico().ObterComprovante(devolucaoId, abatimentoId)
                ?? throw new InvalidOperationException("Devolução não encontrada.");
            // The job name uses the Id from the loaded data, not the parameter.
            return Enviar(MontarDevolucao(dados, Empresa()), $"Devolução {dados.Devolucao.Id}");
        }
        catch (Exception ex)
        {
            return ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// A missing key or a null value becomes an empty string, so Cabecalho only has to check for
    /// blank text.
    /// </summary>
    private static DadosEmpresa Empresa()
    {
        var cfg = new ConfiguracaoServico().Todas();
        string V(string k) => cfg.TryGetValue(k, out var v) ? v ?? "" : "";
        return new DadosEmpresa(V("empresa.nome"), V("empresa.cnpj"), V("empresa.endereco"), V("empresa.telefone"));
    }

    // --- envio à impressora ---

    private static string? Enviar(FlowDocument doc, string nomeTrabalho)
    {
        // A blank configured name falls back to the system's default print queue.
        var nome = Banco.Config.ImpressoraCupom;

        using var srv = new System.Printing.LocalPrintServer();
        var fila = string.IsNullOrWhiteSpace(nome)
            ? System.Printing.LocalPrintServer.GetDefaultPrintQueue()
            : srv.GetPrintQueue(nome);

        var dialogo = new System.Windows.Controls.PrintDialog { PrintQueue = fila };
        // no máximo 72 mm de largura útil
        doc.PageWidth = Math.Min(dialogo.PrintableAreaWidth, 272.12598425196853);
        doc.PagePadding = new Thickness(4);
        // Setting the column width to the page width keeps the FlowDocument in a single column
        // instead of splitting it.
        doc.ColumnWidth = doc.PageWidth;
        dialogo.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, nomeTrabalho);
        return null;
    }

    /// <summary>
    /// pt-BR gives comma decimals and dot thousands separators in every amount printed.
    /// </summary>
    private static readonly CultureInfo PtBr = new("pt-BR");

    private static string Local(DateTime utc)
    {
        // Marks the value as UTC whatever Kind it arrived with, so ToLocalTime always shifts it to
        // local time.
        utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        return utc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr);
    }

    /// <summary>
    /// Shows at most three decimals and drops trailing zeros: 2 → "2", 1.5 → "1,5".
    /// </summary>
    private static string Qtd(decimal q) => q.ToString("0.###", PtBr);

    /// <summary>
    /// Shows thousands separators and two to four decimals: 1234.5 → "1.234,50", 0.4567 → "0,4567".
    /// </summary>
    private static string Preco(decimal p) => p.ToString("#,##0.00##", PtBr);

    // --- cupom de venda ----------------------------------------------------

    private static FlowDocument MontarVenda(CupomVenda dados, DadosEmpresa empresa)
    {
        var v = dados.Venda;
        var b = new Construtor();
        b.Cabecalho(empresa);
        b.Linha("CUPOM NÃO FISCAL", true, TextAlignment.Center);
        b.Linha($"Venda nº {v.Id}   {Local(v.CriadoEm)}");
        if (!string.IsNullOrWhiteSpace(dados.Origem))
        {
            b.Linha(dados.Origem, true);
        }

        if (!string.IsNullOrWhiteSpace(v.Cliente))
        {
            b.Linha("Cliente: " + v.Cliente);
        }

        if (v.Usuario is { } u)
        {
            b.Linha("Operador: " + u.Nome);
        }

        b.Separador();

        // Items are sorted by Id, and each one takes two rows: the full description, then quantity
        // × unit price with the line total on the right.
        foreach (var it in v.Itens.OrderBy(i => i.Id))
        {
            b.Cheia(it.Descricao);
            b.Valor($"  {Qtd(it.Quantidade)} {it.Unidade} x {Preco(it.PrecoUnitario)}", it.Total);
        }

        // This dash row is drawn inside the table, so it does not close the table the way
        // Separador would.
        b.Cheia(new string('-', Largura));

        // Subtotal = soma dos itens + taxa de entrega (a taxa é uma linha à parte).
        var somaItens = v.Itens.Sum(i => i.Total);
        // The delivery fee is whatever the subtotal exceeds the item sum by. For example, subtotal
        // 55 with items 50 gives a fee of 5. A subtotal below the item sum is clamped to 0, and
        // the breakdown lines appear only when there is a fee or a discount.
        var taxa = Math.Max(0, v.Subtotal - somaItens);
        if (taxa > 0 || v.Desconto > 0)
        {
            b.Valor("Itens", somaItens);
            if (taxa > 0)
            {
                b.Valor("Taxa de entrega", taxa);
            }

            if (v.Desconto > 0)
            {
                // The discount is negated so it prints with a minus sign, for example "-3,00".
                b.Valor("Desconto", -v.Desconto);
            }
        }

        b.Valor("TOTAL R$", v.Total, true);
        // A blank row that stays inside the table, separating the total from the payments.
        b.Cheia(" ");

        var pagamentos = v.Pagamentos.OrderBy(p => p.Id).ToList();
        // With no payment rows, one line uses the sale's own payment method and shows the received
        // value, or the total when none was recorded.
        if (pagamentos.Count == 0)
        {
            // Pagamento simples → linha direta na venda.
            b.Valor(FormaPagamentoTexto.Nome(v.FormaPagamento), v.ValorRecebido ?? v.Total);
        }
        else
        {
            // The heading is printed only when there are two or more payments.
            if (pagamentos.Count > 1)
            {
                b.Cheia("PAGAMENTOS", true);
            }

            foreach (var p in pagamentos)
            {
                var rotulo = FormaPagamentoTexto.Nome(p.Forma);
                // The installment count is appended only for credit paid in more than one
                // installment, for example " 3x".
                if (p.Forma == FormaPagamento.Credito && p.Parcelas > 1)
                {
                    rotulo += $" {p.Parcelas}x";
                }

                if (!string.IsNullOrWhiteSpace(p.Bandeira))
                {
                    rotulo = rotulo + " (" + p.Bandeira + ")";
                }

                // Cash received above the applied amount prints two rows. For example, 100
                // received and 80 applied. The change itself is printed once, further down, from
                // v.Troco.
                if (p.Forma == FormaPagamento.Dinheiro && p.ValorRecebido is { } recebido && recebido > p.Valor)
                {
                    b.Valor(rotulo + " recebido", recebido);
                    b.Valor("  aplicado", p.Valor);
                }
                else
                {
                    b.Valor(rotulo, p.Valor);
                }

                if (!string.IsNullOrWhiteSpace(p.Autorizacao))
                {
                    b.Cheia("  NSU/Aut.: " + p.Autorizacao);
                }

                // The voucher code is printed only when the lookup in dados.CodigosVale finds it;
                // otherwise the row is skipped.
                if (p.ValeTrocaId is { } valeId && dados.CodigosVale.TryGetValue(valeId, out var codigo))
                {
                    b.Cheia("  Vale: " + codigo);
                }
            }
        }

        if (v.Troco > 0)
        {
            b.Valor("TROCO", v.Troco, true);
        }

        // && binds tighter than ||, so this reads: any fiado payment row, or a sale-level fiado
        // with no payment rows.
        if (pagamentos.Any(p => p.Forma == FormaPagamento.Fiado)
            || v.FormaPagamento == FormaPagamento.Fiado && pagamentos.Count == 0)
        {
            // Linha closes the open table, so the signature block prints after all the payment
            // rows.
            b.Linha(" ");
            b.Linha("Reconheço a dívida acima (fiado).");
            b.Linha(" ");
            b.Linha("______________________________", false, TextAlignment.Center);
            b.Linha("Assinatura do cliente", false, TextAlignment.Center, 9);
        }

        // The cancellation banner is passed only for canceled sales; otherwise the footer carries
        // no extra line.
        b.Rodape(v.Status == StatusVenda.Cancelada ? "*** VENDA CANCELADA ***" : null);
        return b.Doc;
    }

    // --- comprovante de devolução -----------------------------------------

    private static FlowDocument MontarDevolucao(ComprovanteDevolucao dados, DadosEmpresa empresa)
    {
        var d = dados.Devolucao;
        var b = new Construtor();
        b.Cabecalho(empresa);
        b.Linha("COMPROVANTE DE DEVOLUÇÃO", true, TextAlignment.Center);
        // When a debt-offset return exists, the header names both return numbers and uses this
        // return's date.
        b.Linha(dados.Abatimento is { } ab
            ? $"Devoluções nº {ab.Id} e {d.Id}   {Local(d.CriadoEm)}"
            : $"Devolução nº {d.Id}   {Local(d.CriadoEm)}");
        b.Linha($"Venda de origem nº {dados.Venda.Id} ({Local(dados.Venda.CriadoEm)})");
        if (!string.IsNullOrWhiteSpace(dados.Venda.Cliente))
        {
            b.Linha("Cliente: " + dados.Venda.Cliente);
        }

        b.Separador();

        // An item that is not in good condition gets "(avariado)" after its description.
        foreach (var (descricao, unidade, quantidade, valor, boa) in dados.Itens)
        {
            b.Cheia(descricao + (boa ? "" : " (avariado)"));
            b.Valor("  " + Qtd(quantidade) + " " + unidade, valor);
        }

        b.Cheia(new string('-', Largura));
        b.Valor("TOTAL DEVOLVIDO R$", dados.ValorTotal, true);
        // With an offset, the returned total is split into the part deducted from the fiado debt
        // and d.Valor under the refund method. Without one, only the refund method is named.
        if (dados.Abatimento is { } abat)
        {
            b.Valor("Abatido do fiado", abat.Valor);
            b.Valor(DevolucaoServico.ReembolsoTexto(d.Reembolso), d.Valor);
        }
        else
        {
            b.Cheia("Reembolso: " + DevolucaoServico.ReembolsoTexto(d.Reembolso));
        }

        b.Cheia("Motivo: " + d.Motivo);
        if (dados.Usuario is { } u)
        {
            b.Cheia("Operador: " + u);
        }

        if (dados.Supervisor is { } s)
        {
            b.Cheia("Liberado por: " + s);
        }

        // Linha closes the table first, so the voucher block always prints below the totals.
        if (dados.Vale is { } vale)
        {
            b.Linha(" ");
            b.Separador();
            b.Linha("VALE-TROCA", true, TextAlignment.Center, 12);
            b.Linha(vale.Codigo, true, TextAlignment.Center, 16);
            b.Linha("Valor: " + vale.Valor.ToString("C2", PtBr), true, TextAlignment.Center);
            // A voucher with no ValidoAte prints that it has no expiry date.
            b.Linha(vale.ValidoAte is { } data
                ? $"Válido até {data:dd/MM/yyyy}"
                : "Sem data de validade", false, TextAlignment.Center);
            b.Linha("Apresente este código no caixa.", false, TextAlignment.Center, 9);
        }

        if (d.Reembolso == ReembolsoDevolucao.Cartao)
        {
            b.Linha(" ");
            b.Linha("Estorno de " + d.Valor.ToString("C2", PtBr) + " no cartão: deve ser feito na maquininha.", false, TextAlignment.Left, 9);
        }

        if (d.Reembolso == ReembolsoDevolucao.Dinheiro)
        {
            b.Linha(" ");
            // With an offset, the cash received is only d.Valor, because the printed total also
            // includes the amount deducted from the debt.
            b.Linha(dados.Abatimento is not null
                ? "Recebi " + d.Valor.ToString("C2", PtBr) + " em dinheiro."
                : "Recebi o valor acima em dinheiro.");
            b.Linha(" ");
            b.Linha("______________________________", false, TextAlignment.Center);
            b.Linha("Assinatura do cliente", false, TextAlignment.Center, 9);
        }

        b.Rodape();
        return b.Doc;
    }

    private sealed record DadosEmpresa(string Nome, string Cnpj, string Endereco, string Telefone);

    /// <summary>
    /// Construtor do cupom: linhas soltas viram parágrafos; rótulo e valor vão numa tabela
    /// de duas colunas, com o valor alinhado à direita.
    /// </summary>
    private sealed class Construtor
    {
        /// <summary>
        /// A monospaced font at 10.5 pt; P uses the same size by default for the rows.
        /// </summary>
        public FlowDocument Doc { get; } = new()
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10.5,
            TextAlignment = TextAlignment.Left
        };

        /// <summary>
        /// Zero margin makes paragraphs and cells stack without gaps on the narrow receipt.
        /// </summary>
        public static Paragraph P(string texto, bool negrito = false,
                                  TextAlignment al = TextAlignment.Left,
                                  double tam = 10.5) =>
            new(new Run(texto))
            {
                FontWeight = negrito ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = al,
                FontSize = tam,
                Margin = new Thickness(0)
            };

        public void Linha(string texto, bool negrito = false, TextAlignment al = TextAlignment.Left, double tam = 10.5)
        {
            // Dropping the open table before adding the paragraph keeps the document order: later
            // rows start a new table below this line.
            FecharTabela();
            Doc.Blocks.Add(P(texto, negrito, al, tam));
        }

        public void Separador() => Linha(new string('-', Largura), false, TextAlignment.Left, 10.5);

        public void Cabecalho(DadosEmpresa e)
        {
            // A blank company name falls back to a fixed default name.
            Linha(string.IsNullOrWhiteSpace(e.Nome) ? "Obveria Commerce" : e.Nome, true, TextAlignment.Center, 13);
            // "CNPJ " is prefixed only when a CNPJ is set. Blank entries in this array are skipped
            // by the check below.
            foreach (var t in new[] { e.Cnpj.Length > 0 ? "CNPJ " + e.Cnpj : "", e.Endereco, e.Telefone })
            {
                if (!string.IsNullOrWhiteSpace(t))
                {
                    Linha(t, false, TextAlignment.Center, 10.5);
                }
            }

            Separador();
        }

        /// <summary>
        /// The table body currently receiving rows. Null means the next Cheia or Valor creates a
        /// new table at the end of Doc.
        /// </summary>
        private TableRowGroup? _grupo;

        /// <summary>Uma coluna larga (esquerda) para o item/rótulo, outra pequena para o valor.</summary>
        private TableRowGroup Grupo()
        {
            if (_grupo is not null)
            {
                return _grupo;
            }

            var tabela = new Table { CellSpacing = 0 };
            tabela.Margin = new Thickness(0);
            // The star widths split the row 3 : 1.3, so the label gets about 70% of the width and
            // the value about 30%.
            tabela.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
            tabela.Columns.Add(new TableColumn { Width = new GridLength(1.3, GridUnitType.Star) });
            _grupo = new TableRowGroup();
            tabela.RowGroups.Add(_grupo);
            Doc.Blocks.Add(tabela);
            return _grupo;
        }

        private void FecharTabela()
        {
            // Only the reference is dropped; the table already added to Doc stays in place.
            _grupo = null;
        }

        /// <summary>Texto ocupando as duas colunas.</summary>
        public void Cheia(string texto, bool negrito = false)
        {
            var linhas = Grupo().Rows;
            var t = new TableRow();
            // Spanning both columns lets long descriptions use the full receipt width.
            t.Cells.Add(new TableCell(P(texto, negrito, TextAlignment.Left)) { ColumnSpan = 2 });
            linhas.Add(t);
        }

        /// <summary>Rótulo à esquerda, valor alinhado à direita — a linha de total do cupom.</summary>
        public void Valor(string rotulo, decimal valor, bool negrito = false)
        {
            var linhas = Grupo().Rows;
            var t = new TableRow();
            t.Cells.Add(new TableCell(P(rotulo, negrito, TextAlignment.Left, 10.5)));
            // N2 always prints exactly two decimals, for example 1234.5 → "1.234,50", unlike
            // Preco, which can print up to four.
            t.Cells.Add(new TableCell(P(valor.ToString("N2", PtBr), negrito, TextAlignment.Right, 10.5)));
            linhas.Add(t);
        }

        public void Rodape(string? extra = null)
        {
            // The footer always starts with a separator, which also closes any open table.
            Separador();
            if (extra is not null)
            {
                Linha(extra, true, TextAlignment.Center, 10.5);
            }

            Linha("Obrigado pela preferência!", false, TextAlignment.Center, 10.5);
            Linha("NÃO É DOCUMENTO FISCAL", true, TextAlignment.Center, 9);
            Linha("Obveria Commerce", false, TextAlignment.Center, 8.5);
        }
    }
}
