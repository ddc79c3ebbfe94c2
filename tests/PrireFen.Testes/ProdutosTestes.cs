/*
 * Integration tests for the product register and stock: saving and finding products by code and
 * barcode, field-level updates with detection of stale copies, price adjustments, stock movements
 * and purchase notes, scale labels and code reading, shelf-label PDFs, categories and suppliers.
 * Most tests call BancoDeTeste.Garantir first and create their own products with unique codes
 * through Novo, which other test classes also reuse. ProdutoServico.Salvar is called with a set of
 * field names so that only those fields are written, with zero as the stock argument on updates.
 */
using PrireFen.Dados;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;
using Xunit;

namespace PrireFen.Testes;

public class ProdutosTestes
{
    private static int Admin => BancoDeTeste.Admin.Id;
    /// <summary>
    /// Ten hex characters from a new GUID give unique codes and names.
    /// </summary>
    private static string Unico() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>EAN-13 novo, com dígito verificador, começando por 789 (não é etiqueta de balança).</summary>
    internal static string Ean()
    {
        // Twelve digits: "789" plus nine random digits padded with zeros.
        var doze = "789" + Random.Shared.NextInt64(0, 1_000_000_000).ToString("D9");
        // Digits in even positions weigh 1 and odd ones 3; for "789000000000" the sum is 7 + 24 +
        // 9 = 40.
        var soma = doze.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
        // The check digit completes the sum to a multiple of ten, so a sum of 40 gives 0 and a sum
        // of 87 gives 3.
        return doze + (10 - soma % 10) % 10;
    }

    /// <summary>Produto gravado como o cadastro novo do desktop grava (todos os campos da tela).</summary>
    internal static Produto Novo(decimal estoque = 0, decimal custo = 5, decimal venda = 10, string? codigo = null,
        string unidade = "UN", bool lote = false, string? ean = null)
    {
        var p = new Produto
        {
            Codigo = codigo ?? "T" + Unico(), Nome = "Produto " + Unico(), Unidade = unidade, CodigoBarras = ean,
            PrecoCusto = custo, PrecoVenda = venda, Ativo = true, ControlaLote = lote
        };
        // Saved with CamposBasicos and the given opening stock, with "Desktop" passed as origin.
        return new ProdutoServico().Salvar(p, ProdutoServico.CamposBasicos, estoque, Admin, "Desktop");
    }

    [Fact]
    public void Produto_salvo_e_achado_pelo_codigo_de_barras_e_excluido_so_sem_movimento()
    {
        BancoDeTeste.Garantir();
        var servico = new ProdutoServico();
        var ean = Ean();
        // The opening stock of 4 is recorded as a movement, which later blocks deletion.
        var p = Novo(estoque: 4, ean: ean);

        var achado = Assert.Single(servico.Listar(ean));
        Assert.Equal(p.Id, achado.Id);
        Assert.Equal(4, achado.EstoqueAtual);
        // Abaixo do mínimo aparece em "repor"; o que nunca teve entrada, não.
        p.EstoqueMinimo = 5;
        // Only EstoqueMinimo is written; 4 in stock under a minimum of 5 puts the product in the
        // low-stock list.
        servico.Salvar(p, new HashSet<string> { "EstoqueMinimo" }, 0, Admin);
        var nunca = Novo();
        Assert.Contains(servico.Listar(p.Codigo, somenteEstoqueBaixo: true), x => x.Id == p.Id);
        // A product with zero stock that never had an entry does not show as low stock.
        Assert.Empty(servico.Listar(nunca.Codigo, somenteEstoqueBaixo: true));
        Assert.Equal(p.Id, servico.ObterPorCodigo(ean)!.Id);

        // Com movimento (o estoque inicial) a exclusão é recusada; sem movimento, o produto some.
        Assert.Throws<RegraNegocioException>(() => servico.Excluir(p.Id, Admin));
        var semMovimento = Novo();
        servico.Excluir(semMovimento.Id, Admin);
        Assert.Null(servico.Obter(semMovimento.Id));
    }

    [Fact]
    public void Cadastro_recusa_codigo_repetido_ean_invalido_e_ean_de_outro_produto()
    {
        BancoDeTeste.Garantir();
        var a = Novo(ean: Ean());
        Assert.Contains("já está em uso", Assert.Throws<RegraNegocioException>(() => Novo(codigo: a.Codigo)).Message);
        // An EAN of the wrong length is refused, as is an EAN already held by another product.
        Assert.Contains("8, 12, 13 ou 14", Assert.Throws<RegraNegocioException>(() => Novo(ean: "12345")).Message);
        Assert.Contains("já pertence", Assert.Throws<RegraNegocioException>(() => Novo(ean: a.CodigoBarras)).Message);
    }

    [Fact]
    public void Copia_velha_do_produto_e_recusada_como_edicao_simultanea()
    {
        BancoDeTeste.Garantir();
        var servico = new ProdutoServico();
        var id = Novo().Id;
        // Two copies of the same row loaded before either is saved.
        var minha = servico.Obter(id)!;
        var outra = servico.Obter(id)!;

        outra.Nome = "Outro nome " + Unico();
        servico.Salvar(outra, new HashSet<string> { "Nome" }, 0, Admin);

        minha.PrecoVenda = 99;
        // Saving the older copy after the other was saved is refused as a concurrent edit, and the
        // price stays 10.
        Assert.Throws<EdicaoSimultaneaException>(() => servico.Salvar(minha, new HashSet<string> { "PrecoVenda" }, 0, Admin));
        Assert.Equal(10, servico.Obter(id)!.PrecoVenda);

        // A mesma cópia, relida, grava; e o histórico guarda o preço antigo.
        minha = servico.Obter(id)!;
        minha.PrecoVenda = 12;
        servico.Salvar(minha, new HashSet<string> { "PrecoVenda" }, 0, Admin);
        // Only the price change is in the history, with the old and new sale price.
        var h = Assert.Single(servico.HistoricoPrecos(id));
        Assert.Equal((10m, 12m), (h.VendaAnterior, h.VendaNova));
    }

    [Fact]
    public void Reajuste_percentual_muda_o_preco_de_venda_ou_o_custo()
    {
        BancoDeTeste.Garantir();
        var servico = new ProdutoServico();
        var a = Novo(custo: 5, venda: 19.99m);
        var b = Novo(custo: 8, venda: 10);

        // 10 percent on 19.99 gives 21.989, stored as 21.99; on 10 it gives 11. The call returns
        // how many products changed.
        Assert.Equal(2, servico.Reajustar([a.Id, b.Id], 10, aplicarNoCusto: false, Admin));
        Assert.Equal(21.99m, servico.Obter(a.Id)!.PrecoVenda);
        Assert.Equal(11m, servico.Obter(b.Id)!.PrecoVenda);
        // Minus 50 percent on the cost takes 8 to 4 and leaves the sale price at 11.
        servico.Reajustar([b.Id], -50, aplicarNoCusto: true, Admin);
        Assert.Equal((4m, 11m), (servico.Obter(b.Id)!.PrecoCusto, servico.Obter(b.Id)!.PrecoVenda));
        // A reduction of 100 percent is refused.
        Assert.Throws<RegraNegocioException>(() => servico.Reajustar([a.Id], -100, false, Admin));
    }

    [Fact]
    public void Entrada_e_saida_mudam_o_saldo_e_gravam_movimentos()
    {
        BancoDeTeste.Garantir();
        var estoque = new EstoqueServico();
        var p = Novo(custo: 5);

        // An entry of 10 at unit cost 8 sets the product cost to 8; the exit of 3 then leaves 7.
        estoque.Movimentar(p.Id, TipoMovimento.Entrada, 10, 8, "NF 1", null, Admin, "Desktop");
        estoque.Movimentar(p.Id, TipoMovimento.Saida, 3, null, null, "uso", Admin, "Desktop");

        var atual = new ProdutoServico().Obter(p.Id)!;
        Assert.Equal(7, atual.EstoqueAtual);
        Assert.Equal(8, atual.PrecoCusto);
        var movs = estoque.ListarMovimentos(DateTime.Today, DateTime.Today, p.Id);
        // Movements come back newest first, so the exit is first and shows the balance going from
        // 10 to 7.
        Assert.Equal([TipoMovimento.Saida, TipoMovimento.Entrada], movs.Select(m => m.Tipo));
        Assert.Equal((10m, 7m), (movs[0].SaldoAnterior, movs[0].SaldoPosterior));
    }

    [Fact]
    public void Saida_maior_que_o_saldo_e_lote_em_produto_sem_lote_sao_recusados()
    {
        BancoDeTeste.Garantir();
        var estoque = new EstoqueServico();
        var p = Novo(estoque: 2);
        // An exit of 3 against a balance of 2 is refused as insufficient.
        Assert.Contains("insuficiente", Assert.Throws<RegraNegocioException>(() =>
            estoque.Movimentar(p.Id, TipoMovimento.Saida, 3, usuarioId: Admin)).Message);
        // A lot on a product without lot control and a zero quantity are refused, and the balance
        // stays 2.
        Assert.Throws<RegraNegocioException>(() =>
            estoque.Movimentar(p.Id, TipoMovimento.Entrada, 1, usuarioId: Admin, lote: "L1"));
        Assert.Throws<RegraNegocioException>(() =>
            estoque.Movimentar(p.Id, TipoMovimento.Saida, 0, usuarioId: Admin));
        Assert.Equal(2, new ProdutoServico().Obter(p.Id)!.EstoqueAtual);
        // Com a política "livre" o produto aceita ficar negativo.
        p.PoliticaEstoque = PoliticaEstoque.Livre;
        new ProdutoServico().Salvar(p, new HashSet<string> { "PoliticaEstoque" }, 0, Admin);
        // Under the free policy the same exit goes through: 2 - 3 = -1.
        Assert.Equal(-1, estoque.Movimentar(p.Id, TipoMovimento.Saida, 3, usuarioId: Admin).SaldoPosterior);
    }

    [Fact]
    public void Entrada_por_nota_soma_estoque_de_todos_os_itens()
    {
        BancoDeTeste.Garantir();
        var f = new FornecedorServico().Salvar(new Fornecedor { Nome = "Fornecedor " + Unico(), Ativo = true }, Admin);
        var a = Novo(estoque: 1);
        var b = Novo(lote: true);
        var validade = DateOnly.FromDateTime(DateTime.Today.AddDays(90));

        // The note number is trimmed and the lot "n1" is stored as "N1"; the call returns the
        // number of items entered.
        var n = new EstoqueServico().EntradaNota(f.Id, " 123 ", [new(a.Id, 5, 4m), new(b.Id, 2, null, "n1", validade)], Admin);

        Assert.Equal(2, n);
        var produtos = new ProdutoServico();
        Assert.Equal((6m, 2m), (produtos.Obter(a.Id)!.EstoqueAtual, produtos.Obter(b.Id)!.EstoqueAtual));
        var lote = Assert.Single(new ControleEstoqueServico().ListarLotes(b.Id));
        Assert.Equal(("N1", 2m, validade), (lote.Numero, lote.Quantidade, lote.Validade));
        // Lote em produto que não controla lote recusa a nota inteira.
        Assert.Throws<RegraNegocioException>(() => new EstoqueServico().EntradaNota(f.Id, "2", [new(b.Id, 1, null), new(a.Id, 1, null, "x")], Admin));
        Assert.Equal(2, produtos.Obter(b.Id)!.EstoqueAtual);
        var m = new EstoqueServico().ListarMovimentos(DateTime.Today, DateTime.Today, a.Id)[0];
        // The entry movement keeps the trimmed note number and the supplier.
        Assert.Equal(("123", f.Id), (m.Documento, m.FornecedorId));
        // Nota vazia é recusada.
        Assert.Throws<RegraNegocioException>(() => new EstoqueServico().EntradaNota(f.Id, "1", [], Admin));
    }

    [Fact]
    public void Etiqueta_de_balanca_acha_o_produto_e_o_peso_ou_o_preco()
    {
        BancoDeTeste.Garantir();
        string codigo;
        // A five-digit code is picked until no product, including inactive ones, has it once
        // leading zeros are removed, so the label reads back to this product only.
        do codigo = Random.Shared.Next(70000, 99999).ToString();
        while (new ProdutoServico().Listar(codigo, incluirInativos: true).Any(p => p.Codigo.TrimStart('0') == codigo));
        var p = Novo(codigo: codigo, unidade: "KG", venda: 50);

        // Padrão da loja: o valor da etiqueta é o preço; a quantidade sai do preço por quilo.
        var porPreco = ResolvedorCodigo.Ler(EtiquetaBalanca.Montar(codigo, 1250))!;
        // In the default price mode the label value 1250 is 12.50, and 12.50 / 50 per kilo gives
        // 0.25 kg.
        Assert.Equal((TipoLeitura.BalancaPreco, p.Id, 0.25m, 12.50m), (porPreco.Tipo, porPreco.Produto.Id, porPreco.Quantidade, porPreco.TotalFixo));

        var config = new ConfiguracaoServico();
        var antes = config.Obter(PdvRegras.EtiquetaBalancaModoChave);
        // Switching to weight mode changes a shared setting, so the old value is put back in
        // finally for the other tests.
        config.Salvar(new Dictionary<string, string?> { [PdvRegras.EtiquetaBalancaModoChave] = "peso" });
        try
        {
            // In weight mode 1234 is read as 1.234 kg, and a label of zero weight is refused.
            var porPeso = ResolvedorCodigo.Ler(EtiquetaBalanca.Montar(codigo, 1234))!;
            Assert.Equal((TipoLeitura.BalancaPeso, p.Id, 1.234m), (porPeso.Tipo, porPeso.Produto.Id, porPeso.Quantidade));
            Assert.Throws<RegraNegocioException>(() => ResolvedorCodigo.Ler(EtiquetaBalanca.Montar(codigo, 0)));
        }
        finally { config.Salvar(new Dictionary<string, string?> { [PdvRegras.EtiquetaBalancaModoChave] = antes }); }

        // Dígito verificador errado não é etiqueta; o localizador do estoque acha o produto pela etiqueta.
        var boa = EtiquetaBalanca.Montar(codigo, 500);
        // Bumping the last digit by one, wrapping 9 to 0, breaks the check digit, and the code is
        // read as nothing.
        Assert.Equal(TipoLeitura.Nenhum, ResolvedorCodigo.Ler(boa[..12] + (char)('0' + (boa[12] - '0' + 1) % 10))!.Tipo);
        Assert.Equal(p.Id, Assert.Single(LocalizadorProduto.Localizar(boa, UsoLeitura.Estoque).Lista).Id);
    }

    [Fact]
    public void Leitura_acha_o_ean_com_zeros_a_esquerda_e_recusa_impresso_do_sistema_no_estoque()
    {
        BancoDeTeste.Garantir();
        var ean = Ean();
        var p = Novo(ean: ean);
        // A leading zero in front of the EAN is still read as the same product with quantity 1.
        var leitura = ResolvedorCodigo.Ler("0" + ean)!;
        Assert.Equal((TipoLeitura.Produto, p.Id, 1m), (leitura.Tipo, leitura.Produto.Id, leitura.Quantidade));
        // Um serviço lido pelo código é um item de uma unidade, não um produto pai.
        var servico = Novo();
        // Only Tipo is written, turning the product into a service.
        servico.Tipo = TipoProduto.Servico;
        new ProdutoServico().Salvar(servico, new HashSet<string> { "Tipo" }, 0, Admin);
        var lido = ResolvedorCodigo.Ler(servico.Codigo)!;
        Assert.Equal((TipoLeitura.Produto, servico.Id, 1m), (lido.Tipo, lido.Produto.Id, lido.Quantidade));
        // A code for comanda 42 is read as an internal code, and the stock finder refuses it.
        var comanda = new CodigoInterno(TipoCodigoInterno.Comanda, 42).ToString();
        Assert.Equal(TipoLeitura.Interno, ResolvedorCodigo.Ler(comanda)!.Tipo);
        Assert.Throws<RegraNegocioException>(() => LocalizadorProduto.Localizar(comanda, UsoLeitura.Estoque));
        // Produto inativo não é lido.
        p.Ativo = false;
        // After inactivation the EAN no longer finds the product.
        new ProdutoServico().Salvar(p, new HashSet<string> { "Ativo" }, 0, Admin);
        Assert.Null(new ProdutoServico().ObterPorCodigo(ean));
    }

    [Fact]
    public void Etiquetas_de_gondola_gravam_o_pdf()
    {
        BancoDeTeste.Garantir();
        var arquivo = Path.Combine(Path.GetTempPath(), $"etiquetas-{Unico()}.pdf");
        try
        {
            // Up to five existing products plus one by kilo with an EAN, two labels each.
            var lista = new ProdutoServico().Listar(limite: 5);
            lista.Add(Novo(unidade: "KG", ean: Ean()));
            ExportadorEtiquetas.Salvar(lista.Select(p => (p, 2)), arquivo);
            // The written file starts with the PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(arquivo)[..4]);
            // Zero copies per product is refused.
            Assert.Throws<RegraNegocioException>(() => ExportadorEtiquetas.Salvar(lista.Select(p => (p, 0)), arquivo));
        }
        finally { File.Delete(arquivo); }
    }

    [Fact]
    public void Categorias_salvas_renomeadas_e_excluidas_sem_nome_repetido()
    {
        BancoDeTeste.Garantir();
        var servico = new CategoriaServico();
        var nome = "Categoria " + Unico();
        // Id 0 creates a new category; the surrounding spaces are trimmed from the name.
        var c = servico.Salvar(0, "  " + nome + " ", Admin);
        Assert.Contains(servico.Listar(), x => x.Id == c.Id && x.Nome == nome);
        // The same name in another case is refused for a new category, but renaming the category
        // itself to that case is allowed.
        Assert.Throws<RegraNegocioException>(() => servico.Salvar(0, nome.ToUpperInvariant(), Admin));
        servico.Salvar(c.Id, nome.ToUpperInvariant(), Admin);
        // Os produtos da categoria excluída ficam sem categoria, como a página avisa.
        var p = Novo();
        p.CategoriaId = c.Id;
        new ProdutoServico().Salvar(p, new HashSet<string> { "CategoriaId" }, 0, Admin);
        Assert.Single(new ProdutoServico().Listar(null, c.Id));
        // Deleting the category leaves its product without a category instead of deleting it.
        servico.Excluir(c.Id, Admin);
        Assert.DoesNotContain(servico.Listar(true), x => x.Id == c.Id);
        Assert.Null(new ProdutoServico().Obter(p.Id)!.CategoriaId);
    }

    [Fact]
    public void Fornecedor_com_movimento_so_e_inativado_ao_excluir()
    {
        BancoDeTeste.Garantir();
        var servico = new FornecedorServico();
        // A blank document is stored as null, and a blank name is refused.
        var f = servico.Salvar(new Fornecedor { Nome = " Forn " + Unico(), Documento = " ", Ativo = true }, Admin);
        Assert.Null(f.Documento);
        Assert.Throws<RegraNegocioException>(() => servico.Salvar(new Fornecedor { Nome = " " }, Admin));
        var p = Novo();
        // The purchase note gives the supplier a movement.
        new EstoqueServico().EntradaNota(f.Id, null, [new(p.Id, 1, 1m)], Admin);

        // A supplier with movement is only made inactive on delete; one without movement is
        // removed.
        servico.Excluir(f.Id, Admin);
        Assert.Contains(servico.Listar(true), x => x.Id == f.Id && !x.Ativo);
        var solto = servico.Salvar(new Fornecedor { Nome = "Solto " + Unico(), Ativo = true }, Admin);
        servico.Excluir(solto.Id, Admin);
        Assert.DoesNotContain(servico.Listar(true), x => x.Id == solto.Id);
    }
}
