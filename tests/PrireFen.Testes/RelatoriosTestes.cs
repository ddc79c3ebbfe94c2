/*
 * Checks the store reports against sales and stock changes made through the services on the shared
 * test database. LojaDeTeste builds a minimal store: uniquely named products, a cash register
 * opened and closed around the sales, and sales paid in exact amounts. Other tests also sell today
 * on the same database, so each test finds its own rows by id or code, or compares totals against
 * a snapshot taken before selling. The last test uses a day with no activity to check that reports
 * come back empty.
 */
using System.Text;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

/// <summary>Uma loja mínima para os testes de relatórios, painel e assistente: produto, caixa e vendas pelo VendaServico.</summary>
internal static class LojaDeTeste
{
    /// <summary>
    /// The same admin user that the product tests use.
    /// </summary>
    public static int Admin => BancoDeTeste.Admin.Id;

    /// <summary>
    /// Uses the Salvar overload that takes no field set; estoque is the opening balance, and the
    /// random name suffix lets report rows be matched.
    /// </summary>
    public static Produto Produto(string nome, decimal preco, decimal custo, decimal estoque, decimal minimo = 0) =>
        new ProdutoServico().Salvar(new Produto
        {
            Codigo = "T" + Guid.NewGuid().ToString("N")[..10], Nome = nome + " " + Guid.NewGuid().ToString("N")[..6],
            Unidade = "UN", PrecoVenda = preco, PrecoCusto = custo, EstoqueMinimo = minimo, Ativo = true,
        }, estoque, Admin);

    /// <summary>
    /// Opens a register with a unique identifier and a zero opening amount.
    /// </summary>
    public static Caixa AbrirCaixa() => new CaixaServico().Abrir("T-" + Guid.NewGuid().ToString("N")[..8], 0, Admin);

    public static void FecharCaixa(Caixa c) => new CaixaServico().Fechar(c.Id, 0, null, Admin);

    /// <summary>
    /// The payment is exactly qtd × sale price, so no change is due; the optional client is set on
    /// the request with a with expression.
    /// </summary>
    public static Venda Vender(Caixa c, Produto p, decimal qtd, FormaPagamento forma = FormaPagamento.Dinheiro, int? clienteId = null) =>
        new VendaServico().Finalizar(VendasTestes.Requisicao(c, [new ItemVenda(p.Id, qtd)], new PagamentoNovo(forma, qtd * p.PrecoVenda)) with { ClienteId = clienteId });
}

public class RelatoriosTestes
{
    /// <summary>
    /// Every report here covers today only.
    /// </summary>
    static readonly DateTime Hoje = DateTime.Today;

    [Fact]
    public void Relatorios_de_vendas_e_caixa_trazem_as_vendas_feitas()
    {
        BancoDeTeste.Garantir();
        // Snapshot taken before selling, since earlier tests may already have sales today; only
        // the differences are checked below.
        var antes = (RelatorioComGrafico)RelatoriosLoja.Gerar(TipoRelatorio.VendasPorDia, Hoje, Hoje);
        var p = LojaDeTeste.Produto("Café", 12.50m, 7m, 100);
        var caixa = LojaDeTeste.AbrirCaixa();
        var v1 = LojaDeTeste.Vender(caixa, p, 2);
        var v2 = LojaDeTeste.Vender(caixa, p, 3, FormaPagamento.Pix);
        LojaDeTeste.FecharCaixa(caixa);

        var vendas = RelatoriosLoja.Gerar(TipoRelatorio.Vendas, Hoje, Hoje);
        // Column 0 holds the sale id, and column 8 holds 3 × 12.50 = 37.50.
        var linha = vendas.Linhas.Single(l => (int)l[0] == v2.Id);
        Assert.Equal(37.50m, linha[8]);
        Assert.Equal("Pix", linha[4]);

        var produtos = RelatoriosLoja.Gerar(TipoRelatorio.ProdutosVendidos, Hoje, Hoje);
        var doProduto = produtos.Linhas.Single(l => (string?)l[0] == p.Codigo);
        // Quantity 2 + 3 = 5, revenue 5 × 12.50 = 62.50, and 62.50 − 5 × 7 of cost = 27.50.
        Assert.Equal((5m, 62.50m, 27.50m), ((decimal)doProduto[4], (decimal)doProduto[5], (decimal?)doProduto[6]));

        var porDia = (RelatorioComGrafico)RelatoriosLoja.Gerar(TipoRelatorio.VendasPorDia, Hoje, Hoje);
        // Reads a column of the total line, or 0 when the report has no total line.
        decimal Col(RelatorioComGrafico r, int i) => r.LinhaTotal is { } t ? Convert.ToDecimal(t[i]) : 0;
        // Two new sales, the cash one being 2 × 12.50 = 25.
        Assert.Equal(2m, Col(porDia, 1) - Col(antes, 1));
        Assert.Equal(25m, Col(porDia, 2) - Col(antes, 2));   // dinheiro
        Assert.Equal(37.50m, Col(porDia, 3) - Col(antes, 3)); // pix

        var caixas = RelatoriosLoja.Gerar(TipoRelatorio.Caixas, Hoje, Hoje);
        var doCaixa = caixas.Linhas.Single(l => (int)l[0] == caixa.Id);
        // Column 7 of the register's row sums both sales.
        Assert.Equal(v1.Total + v2.Total, doCaixa[7]);
        Assert.NotNull(doCaixa[2]);
    }

    [Fact]
    public void Relatorios_de_estoque_precos_e_fiado_trazem_o_que_foi_gravado()
    {
        BancoDeTeste.Garantir();
        var p = LojaDeTeste.Produto("Arroz", 30m, 20m, 3, minimo: 5);
        // Saves a fresh object with the same id at price 33, recording a price change from 30; the
        // 0 leaves the stock at 3.
        var alterado = new ProdutoServico().Salvar(new Produto
        {
            Id = p.Id, Codigo = p.Codigo, Nome = p.Nome, Unidade = p.Unidade, PrecoVenda = 33m, PrecoCusto = 20m,
            EstoqueMinimo = 5, Ativo = true,
        }, 0, LojaDeTeste.Admin);
        var cliente = new ClienteServico().Salvar(new Cliente { Nome = "Cliente " + Guid.NewGuid().ToString("N")[..8], Telefone = "11 98888-0000", LimiteFiado = 500, Ativo = true }, LojaDeTeste.Admin);
        var caixa = LojaDeTeste.AbrirCaixa();
        // One unit sold on credit to the client, leaving 2 in stock and 33 owed.
        LojaDeTeste.Vender(caixa, alterado, 1, FormaPagamento.Fiado, cliente.Id);
        LojaDeTeste.FecharCaixa(caixa);

        var estoque = RelatoriosLoja.Gerar(TipoRelatorio.PosicaoEstoque, Hoje, Hoje).Linhas.Single(l => (string?)l[0] == p.Codigo);
        // A balance of 2 below the minimum of 5 gives the status "Repor".
        Assert.Equal((2m, "Repor"), ((decimal)estoque[4], (string)estoque[10]));

        var compras = RelatoriosLoja.Gerar(TipoRelatorio.ListaCompras, Hoje, Hoje).Linhas.Single(l => (string?)l[0] == p.Codigo);
        Assert.Equal(8m, compras[6]);   // 2 × 5 − 2

        var movimentos = RelatoriosLoja.Gerar(TipoRelatorio.Movimentacoes, Hoje, Hoje).Linhas.Where(l => (string?)l[2] == p.Codigo).ToList();
        // The opening entry of 3 and the sale of 1, in that order.
        Assert.Equal([3m, 1m], movimentos.Select(l => (decimal)l[4]));

        var precos = new RelatorioServico().Gerar(TipoRelatorio.HistoricoPrecos, Hoje, Hoje).Linhas.Single(l => (string?)l[1] == p.Codigo);
        // Going from 30 to 33 is a 10.0 percent rise.
        Assert.Equal((30m, 33m, 10.0m), ((decimal)precos[5], (decimal)precos[6], (decimal)precos[7]));

        var fiado = RelatoriosLoja.Gerar(TipoRelatorio.Fiado, Hoje, Hoje).Linhas.Single(l => ((string)l[0]).StartsWith(cliente.Nome));
        Assert.Equal(33m, fiado[3]);

        var auditoria = new RelatorioServico().Gerar(TipoRelatorio.Auditoria, Hoje, Hoje);
        // The audit log mentions the newly created client by name.
        Assert.Contains(auditoria.Linhas, l => ((string?)l[3] ?? "").Contains(cliente.Nome));
    }

    [Fact]
    public void Exporta_lista_de_compras_em_pdf_e_estoque_em_csv_com_cabecalho_e_linhas()
    {
        BancoDeTeste.Garantir();
        // The semicolon in the name forces quoting in the CSV, whose separator is ";".
        var p = LojaDeTeste.Produto("Feijão; carioca", 9.90m, 6m, 10, minimo: 20);
        var pasta = Directory.CreateTempSubdirectory("prirefen-rel").FullName;
        var (pdf, csv) = (Path.Combine(pasta, "lista.pdf"), Path.Combine(pasta, "estoque.csv"));
        var lista = RelatorioServico.ListaCompras();   // como o Painel gera a lista de compras
        ExportadorPdf.Salvar(lista, pdf);
        var r = RelatoriosLoja.Gerar(TipoRelatorio.PosicaoEstoque, Hoje, Hoje);
        ExportadorCsv.Salvar(r, csv);

        Assert.Contains(lista.Linhas, l => (string?)l[0] == p.Codigo);
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf)[..4]));
        var linhas = File.ReadAllLines(csv, Encoding.UTF8);
        Assert.Equal("Código;Produto;Categoria;Un;Saldo;Mínimo;Custo;Venda;Valor (custo);Valor (venda);Situação", linhas[0]);
        // One header line plus one line per report row.
        Assert.Equal(r.Linhas.Count + 1, linhas.Length);
        // Stock 10 against a minimum of 20, decimals written with a comma: 10 × 6 = 60,00 and 10 ×
        // 9.90 = 99,00.
        Assert.Contains($"{p.Codigo};\"{p.Nome}\";;UN;10;20;6,00;9,90;60,00;99,00;Repor", linhas);
    }

    [Fact]
    public void Periodo_sem_movimento_da_relatorio_vazio_e_periodo_invertido_e_recusado()
    {
        BancoDeTeste.Garantir();
        // A fixed past day on which none of these tests records anything.
        var dia = new DateTime(2001, 1, 2);
        foreach (var tipo in new[] { TipoRelatorio.VendasPorDia, TipoRelatorio.Vendas, TipoRelatorio.ProdutosVendidos, TipoRelatorio.Caixas, TipoRelatorio.Movimentacoes })
        {
            var r = RelatoriosLoja.Gerar(tipo, dia, dia);
            Assert.Empty(r.Linhas);
            Assert.Equal(0, r.TotalLinhas);
        }
        // A period whose end comes before its start is refused.
        Assert.Throws<RegraNegocioException>(() => RelatoriosLoja.Gerar(TipoRelatorio.Vendas, dia, dia.AddDays(-1)));
    }
}
