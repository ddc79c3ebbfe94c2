using System;
using System.Collections.Generic;
using PrireFen.Dominio;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Reflection;

namespace PrireFen.Dados.Servicos;

public partial class ProdutoServico
{
    /// <summary>
    /// Teto de linhas por consulta. Catálogos de supermercado passam de 30 mil
    /// produtos; carregar tudo a cada tecla travava o PDV.
    /// </summary>
    public const int LimitePadrao = 500;

    public List<Produto> Listar(string? busca = null, int? categoriaId = null, bool incluirInativos = false, bool somenteEstoqueBaixo = false, int limite = LimitePadrao)
    {
        using var db = Banco.Criar();
        var consulta = db.Produtos.AsNoTracking().Include(p => p.Categoria).AsQueryable();
        if (!incluirInativos) consulta = consulta.Where(p => p.Ativo);
        if (categoriaId is > 0) consulta = consulta.Where(p => p.CategoriaId == categoriaId);
        // The loose item never appears in listings, even when inactive items are included.
        if (ItemAvulso.ProdutoId(db) is int avulso) consulta = consulta.Where(p => p.Id != avulso);
        if (somenteEstoqueBaixo) consulta = ProdutoRegras.ParaRepor(db, consulta);
        if (!string.IsNullOrWhiteSpace(busca))
        {
            var b = busca.Trim();
            // Eight or more digits are treated as a scanned code and matched exactly against
            // barcode or code. Shorter digit strings such as "123" fall through to the substring
            // search by name and code.
            if (b.All(char.IsDigit) && b.Length >= 8)
                consulta = consulta.Where(p => p.CodigoBarras == b || p.Codigo == b);
            else
            {
                // Backslash is escaped first so the escapes added for % and _ are not doubled. The
                // user's own % and _ then match literally: "50%" becomes "%50\%%".
                var padrao = "%" + b.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                consulta = consulta.Where(p => EF.Functions.ILike(p.Nome, padrao) || EF.Functions.ILike(p.Codigo, padrao));
            }
        }
        // Ordering comes before Take, so the first limite rows by name are returned after all
        // filters.
        var lista = consulta.OrderBy(p => p.Nome).Take(limite).ToList();
        ProdutoRegras.PreencherEntrada(db, lista);
        return lista;
    }

    public Produto? Obter(int id)
    {
        using var db = Banco.Criar();
        var produto = db.Produtos.AsNoTracking().Include(p => p.Categoria).FirstOrDefault(p => p.Id == id);
        if (produto is not null) ProdutoRegras.PreencherEntrada(db, [produto]);
        return produto;
    }

    /// <summary>
    /// Produto ativo pelo que o operador leu ou digitou: código, código de barras, código adicional ou
    /// etiqueta, pelo mesmo resolvedor do PDV. Código de produto pai, de impresso do sistema ou que não
    /// acha produto devolve null.
    /// </summary>
    public Produto? ObterPorCodigo(string codigo)
    {
        using var db = Banco.Criar();
        var leitura = ResolvedorCodigo.Ler(db, codigo);
        if (leitura is null || leitura.Produto is null || leitura.Tipo is TipoLeitura.Nenhum or TipoLeitura.Pai or TipoLeitura.Interno)
            return null;
        var produto = leitura.Produto;
        ProdutoRegras.PreencherEntrada(db, [produto]);
        return produto;
    }

    /// <summary>
    /// Próximo código depois do maior código completamente numérico, com ao menos 5
    /// dígitos. Letras e traços ficam de lado, então um catálogo misto entra na numeração
    /// sem o operador ter que se preocupar. A coluna guarda texto e a ordem certa é
    /// a do número: "9970" tem que valer mais que "12".
    /// </summary>
    public string SugerirProximoCodigo()
    {
        using var banco = Banco.Criar();
        var ligacao = banco.Database.GetDbConnection();
        ligacao.Open();
        using var comando = ligacao.CreateCommand();
        // CAST direto levantava erro em coluna não numérica; o regex filtra antes
        comando.CommandText = "SELECT COALESCE(MAX(codigo::bigint), 0) FROM produtos WHERE codigo ~ '^[0-9]{1,18}$'";
        var maior = Convert.ToInt64(comando.ExecuteScalar());
        // Examples: max 9970 gives "09971", max 12 gives "00013", and an empty table gives
        // "00001". D5 only pads, so numbers longer than 5 digits keep all their digits.
        return (maior + 1).ToString("D5");
    }

    /// <param name="estoqueInicial">Quantidade do saldo de abertura. Só vale em produto novo; consultar um código
    /// já cadastrado não pode transformar o campo em entrada disfarçada de ajuste de preço.</param>
    /// <summary>
    /// Cadastro completo e atualização parcial do mesmo item.
    /// </summary>
    public Produto Salvar(Produto dados, decimal estoqueInicial = 0, int? usuarioId = null, string origem = "Desktop")
        => Gravar(dados, CamposBasicos, conferirVersao: false, estoqueInicial, usuarioId, origem);

    /// <param name="campos">Nomes dos campos efetivamente preenchidos; omitir outros preserva o valor atual.</param>
    public Produto Salvar(Produto dados, IReadOnlySet<string> campos, decimal estoqueInicial = 0, int? usuarioId = null, string origem = "Desktop")
    {
        // Only the first unknown field is reported. The whole save is refused before anything is
        // read or locked.
        if (campos.FirstOrDefault(c => !CamposEditaveis.Contains(c)) is { } fora)
            throw new ArgumentException($"O campo {fora} não é gravado pelo cadastro de produto.", nameof(campos));
        return Gravar(dados, campos, conferirVersao: true, estoqueInicial, usuarioId, origem);
    }

    /// <summary>Só a gravação por campos informados confere a versão; a gravação do conjunto básico não confere e não pode aparecer como sobreposição.</summary>
    static Produto Gravar(Produto dados, IReadOnlySet<string> campos, bool conferirVersao, decimal estoqueInicial, int? usuarioId, string origem)
    {
        var novo = dados.Id == 0;
        // An update with no fields gets past here and returns at the unchanged check. Only a new
        // product requires data.
        if (novo && campos.Count == 0) throw new RegraNegocioException("Informe os dados do produto.");

        using var db = Banco.Criar();
        // Values are normalized once here. Both the comparison with the stored row and the
        // duplicate checks see trimmed text and null in place of blanks.
        var escolhidos = Rotulos.Keys.Where(campos.Contains).Select(c => (Campo: c, Valor: Normalizar(c, Propriedades[c].GetValue(dados)))).ToList();
        Validar(dados, campos, novo, db);

        // Cadastro completo e alteração rápida entram pelo mesmo caminho: valida as
        // mesmas regras e grava o mesmo histórico de preço.
        using var tx = db.Database.BeginTransaction();
        Produto p;
        if (novo)
        {
            p = new Produto();
            db.Produtos.Add(p);
        }
        else
        {
            // Trava a linha e lê o estado antes de comparar com a versão recebida.
            p = db.Produtos.FromSqlInterpolated($"SELECT * FROM produtos WHERE id = {dados.Id} FOR NO KEY UPDATE").SingleOrDefault()
                ?? throw new RegraNegocioException("Produto não encontrado.");
        }

        // só muda o que o formulário mandou
        var mudados = escolhidos
            .Select(v => (v.Campo, Antes: Propriedades[v.Campo].GetValue(p), Valor: v.Valor))
            .Where(m => novo || !Equals(m.Antes, m.Valor)).ToDictionary(m => m.Campo);
        // The unchanged check runs before the version check, so a resubmit with a stale version
        // still succeeds. Returning without Commit lets the disposed transaction roll back and
        // release the row lock.
        if (!novo && mudados.Count == 0)
        {
            // Reenviar o cadastro do mesmo jeito pode chegar com outra versão e não é conflito
            return p;
        }
        // The version is compared after the row lock, so AtualizadoEm is the committed value and
        // cannot change before this transaction ends.
        if (!novo && conferirVersao && !MesmaVersao(p.AtualizadoEm, dados.AtualizadoEm))
            throw new EdicaoSimultaneaException(p);

        if (mudados.TryGetValue("Codigo", out var c) && ItemAvulso.CodigoEhReservado(c.Valor as string))
            throw new RegraNegocioException($"O código \"{c.Valor}\" é reservado ao item avulso. Escolha outro.");
        if (!novo)
        {
            if (mudados.Keys.Any(k => k is "Codigo" or "Tipo" or "PoliticaEstoque" or "Composicao" or "Ativo" or "PaiId") &&
                ItemAvulso.ProdutoId(db) == p.Id)
                throw new RegraNegocioException("O item avulso não pode mudar de código, de tipo ou de controle de estoque, nem ser inativado.");
        }
        if (mudados.TryGetValue("Codigo", out var tc))
        {
            var codigo = tc.Valor as string;
            // For a new product dados.Id is 0, so no existing row is excluded. The code being
            // checked is the trimmed one.
            if (codigo is not null && db.Produtos.Any(x => x.Codigo == codigo && x.Id != dados.Id))
                throw new RegraNegocioException($"O código \"{codigo}\" já está em uso.");
        }
        // A barcode cleared to null skips the duplicate check, so many products may have none.
        if (mudados.TryGetValue("CodigoBarras", out var te) && te.Valor is string ean)
        {
            var outro = db.Produtos.AsNoTracking().FirstOrDefault(x => x.CodigoBarras == ean && x.Id != dados.Id);
            if (outro is not null) throw new RegraNegocioException($"O código de barras {ean} já pertence ao produto \"{outro.Nome}\".");
        }

        // Price history is written only on update. A new product's first prices go to the "Produto
        // criado" audit entry instead.
        if (!novo && (mudados.ContainsKey("PrecoCusto") || mudados.ContainsKey("PrecoVenda")))
        {
            // histórico de preço: quem trocou de preço e lançou venda já com o valor
            // novo não terá o antigo num relatório de margem por cliente ou por vendedor
            db.HistoricoPrecos.Add(new HistoricoPreco
            {
                Produto = p,
                UsuarioId = usuarioId,
                Origem = origem,
                CustoAnterior = p.PrecoCusto,
                CustoNovo = campos.Contains("PrecoCusto") ? dados.PrecoCusto : p.PrecoCusto,
                VendaAnterior = p.PrecoVenda,
                VendaNova = campos.Contains("PrecoVenda") ? dados.PrecoVenda : p.PrecoVenda
            });
        }

        // For a new product this stays null, so only the creation entry is logged and no change
        // list is built.
        var listaMudancas = novo ? null : Auditoria.Mudancas(mudados.Values.Select(m => (Rotulos[m.Campo], Texto(m.Antes), Texto(m.Valor))).ToArray());
        foreach (var mudado in mudados.Values) Propriedades[mudado.Campo].SetValue(p, mudado.Valor);
        // This runs after the new values are assigned, so p.Setor is already the new sector.
        if (mudados.ContainsKey("Setor")) AcompanharEstacao(db, p, campos);

        if (novo)
            Auditoria.Registrar(db, usuarioId, "Produto criado",
                $"{p.Codigo} {p.Nome} · venda {p.PrecoVenda:N2} · custo {p.PrecoCusto:N2}" +
                (p.Setor != SetorPreparo.Nenhum ? $" · setor {NomeSetor(p.Setor)}" : "") +
                (p.Pesavel ? " · pesável" : "") + (p.ControlaLote ? " · controla lote" : ""), origem);
        else if (!string.IsNullOrEmpty(listaMudancas))
            Auditoria.Registrar(db, usuarioId, "Produto alterado", $"{p.Codigo} {p.Nome} — {listaMudancas}", origem);

        Gravar(db);
        // The opening stock runs after the product is written and inside the same transaction. A
        // failure there undoes the product too. Zero or negative quantities create no entry.
        if (novo && estoqueInicial > 0)
            EstoqueServico.Aplicar(db, p, TipoMovimento.Entrada, estoqueInicial, null, null, "Estoque inicial", usuarioId, origem);
        tx.Commit();
        return p;
    }

    /// <summary>SaveChanges do cadastro: o código ou o código de barras gravado por outro terminal entre a conferência e a
    /// gravação (índice único) e as regras CHECK do banco viram mensagem de operação.</summary>
    static void Gravar(AppDbContext db)
    {
        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            throw new RegraNegocioException("O código ou o código de barras acabou de ser gravado em outro produto. Confira e salve de novo.");
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23514" } pg)
        {
            throw new RegraNegocioException("Cadastro recusado pelas regras do banco de dados: " + pg.ConstraintName);
        }
    }

    /// <summary>
    /// Versions are compared at microsecond precision because PostgreSQL timestamps keep
    /// microseconds while .NET ticks are 100 ns. A value ending in ticks ...4567 and the stored
    /// ...4560 both give ...456 and count as the same version. Two nulls are equal; exactly one
    /// null is a conflict.
    /// </summary>
    static bool MesmaVersao(DateTime? a, DateTime? b) => a?.Ticks / TimeSpan.TicksPerMicrosecond == b?.Ticks / TimeSpan.TicksPerMicrosecond;

    static object? Texto(object? v) => v is SetorPreparo setor ? NomeSetor(setor) : v;

    /// <summary>Código e nome perdem os espaços das pontas; texto vazio vira nulo nos opcionais, para o índice único não tratar "" como chave.</summary>
    static object? Normalizar(string campo, object? valor)
    {
        if (valor is string texto)
        {
            // unidade vende e imprime em caixa alta; deixar digitada como veio imprimiria "kg"
            if (campo == "Unidade") return texto.Trim().ToUpperInvariant();
            // identificadores obrigatórios só perdem os espaços das pontas
            if (campo is "Codigo" or "Nome") return texto.Trim();
            // Every other text field is trimmed, and blank text becomes null.
            return Limpo(texto);
        }
        // Id zero ou negativo não aponta para registro nenhum; grava como nulo
        if (valor is int i && campo.EndsWith("Id", StringComparison.Ordinal) && i <= 0) return null;
        return valor;
    }

    /// <summary>Setor e estação andam juntos: mandar só o setor deixaria o item amarrado à estação antiga, que não imprime no setor novo.</summary>
    static void AcompanharEstacao(AppDbContext db, Produto p, IReadOnlySet<string> campos)
    {
        // An explicit station or destination from the caller wins over the one derived from the
        // sector.
        if (campos.Contains("EstacaoId") || campos.Contains("DestinoPreparo")) return;
        if (p.Setor != SetorPreparo.Nenhum)
        {
            // menor Ordem vence, como na resolução do destino
            var estacao = db.EstacoesPreparo.AsNoTracking()
                .Where(e => e.SetorLegado == p.Setor && e.Ativa)
                .OrderBy(e => e.Ordem).ThenBy(e => e.Id).Select(e => (int?)e.Id).FirstOrDefault();
            // Only stations tied to a legacy sector are released. A station whose SetorLegado is
            // Nenhum stays assigned.
            if (estacao is null) return; // sem estação ativa para o setor novo, fica como está
            p.EstacaoId = estacao;
            p.DestinoPreparo = DestinoPreparo.Estacao;
        }
        else if (p.EstacaoId is int atual &&
            db.EstacoesPreparo.Any(e => e.Id == atual && e.SetorLegado != SetorPreparo.Nenhum))
        {
            p.EstacaoId = null;
            p.DestinoPreparo = DestinoPreparo.Setor;
        }
    }

    public PaginaProdutos Pagina(FiltroProduto f) => throw RecursoIndisponivel.Erro("Lista paginada de produtos");

    public static (TipoProduto, PoliticaEstoque, ModoComposicao) DerivarTipo(NaturezaItem n, bool controlar) => throw RecursoIndisponivel.Erro("Tipo do item");

    internal static Produto CriarRapido(AppDbContext db, string nome, string? codigoBarras, decimal custo, decimal venda, string unidade, int? usuarioId) => throw RecursoIndisponivel.Erro("Cadastro rápido");

    public void Excluir(int id, int? usuarioId = null)
    {
        using var db = Banco.Criar();
        var p = db.Produtos.Find(id) ?? throw new RegraNegocioException("Produto não encontrado.");
        if (ItemAvulso.ProdutoId(db) == id)
            throw new RegraNegocioException("O item avulso não pode ser excluído.");

        // Any stock movement blocks deletion. Deposit balances are removed first so they do not
        // hold a reference to the deleted product.
        if (db.MovimentosEstoque.Any(m => m.ProdutoId == id))
            throw new RegraNegocioException("Este produto já tem movimentação de estoque e não pode ser excluído. Inative-o em vez disso.");

        db.SaldosDeposito.RemoveRange(db.SaldosDeposito.Where(s => s.ProdutoId == id));
        db.Produtos.Remove(p);
        Auditoria.Registrar(db, usuarioId, "Produto excluído", $"{p.Codigo} {p.Nome}");
        db.SaveChanges();
    }

    /// <param name="percentual">Ex.: 10 aumenta 10%; -5 reduz 5%.</param>
    /// <param name="aplicarNoCusto">true mexe no PrecoCusto, false no PrecoVenda.</param>
    public int Reajustar(IEnumerable<int> ids, decimal percentual, bool aplicarNoCusto, int? usuarioId = null)
    {
        // At -100% every price would become zero, and below that prices would go negative. Any
        // value above -100 keeps prices non-negative.
        if (percentual <= -100) throw new RegraNegocioException("Percentual inválido.");
        var fator = 1 + percentual / 100m;
        var lista = ids.ToList();
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // The count returned is the number of products Travar yields, not the number of ids passed
        // in.
        var produtos = MotorEstoque.Travar(db, lista).Values.ToList();
        foreach (var p in produtos)
        {
            var historico = new HistoricoPreco
            {
                Produto = p,
                CustoAnterior = p.PrecoCusto,
                VendaAnterior = p.PrecoVenda,
                UsuarioId = usuarioId,
                Origem = "Desktop",
                Motivo = "Reajuste em massa"
            };
            // Math.Round defaults to banker's rounding. At +10%, 19.99 becomes 21.989 and rounds
            // to 21.99. A midpoint such as 2.345 rounds to 2.34.
            if (aplicarNoCusto) p.PrecoCusto = Math.Round(p.PrecoCusto * fator, 2);
            else p.PrecoVenda = Math.Round(p.PrecoVenda * fator, 2);
            historico.CustoNovo = p.PrecoCusto;
            historico.VendaNova = p.PrecoVenda;
            db.HistoricoPrecos.Add(historico);
        }
        Auditoria.Registrar(db, usuarioId, "Reajuste de preços",
            $"{percentual:+0.##;-0.##}% no {(aplicarNoCusto ? "custo" : "preço de venda")} de {produtos.Count} produto(s)");
        db.SaveChanges();
        tx.Commit();
        return produtos.Count;
    }

    public List<HistoricoPreco> HistoricoPrecos(int produtoId)
    {
        using var db = Banco.Criar();
        return db.HistoricoPrecos.AsNoTracking().Where(h => h.ProdutoId == produtoId)
            .OrderByDescending(h => h.CriadoEm).Take(200).ToList();
    }

    private static void Validar(Produto p, IReadOnlySet<string> campos, bool novo, AppDbContext db)
    {
        // A new product runs every rule, whatever fields were sent. An update checks only the
        // fields it sends.
        bool Tem(string campo) => novo || campos.Contains(campo);
        if (Tem("Codigo") && string.IsNullOrWhiteSpace(p.Codigo)) throw new RegraNegocioException("Informe o código do produto.");
        if (Tem("Nome") && string.IsNullOrWhiteSpace(p.Nome)) throw new RegraNegocioException("Informe a descrição do produto.");
        if (Tem("Unidade") && string.IsNullOrWhiteSpace(p.Unidade)) throw new RegraNegocioException("Informe a unidade (UN, KG, CX...).");
        if ((Tem("PrecoCusto") && p.PrecoCusto < 0) || (Tem("PrecoVenda") && p.PrecoVenda < 0)) throw new RegraNegocioException("Preços não podem ser negativos.");
        if (Tem("EstoqueMinimo") && p.EstoqueMinimo < 0) throw new RegraNegocioException("Estoque mínimo não pode ser negativo.");
        // IsAsciiDigit rejects non-ASCII digits that char.IsDigit in Listar accepts.
        if (Tem("CodigoBarras") && Limpo(p.CodigoBarras) is { } b && !(b.All(char.IsAsciiDigit) && b.Length is 8 or 12 or 13 or 14))
            throw new RegraNegocioException("Código de barras deve ter 8, 12, 13 ou 14 dígitos.");
        if (Tem("Ncm") && Limpo(p.Ncm) is { } n && (!n.All(char.IsAsciiDigit) || n.Length != 8))
            throw new RegraNegocioException("NCM deve ter 8 dígitos.");
        if (Tem("Cest") && Limpo(p.Cest) is { } t && (!t.All(char.IsAsciiDigit) || t.Length != 7))
            throw new RegraNegocioException("CEST deve ter 7 dígitos.");
        if (Tem("Cfop") && Limpo(p.Cfop) is { } cf && (!cf.All(char.IsAsciiDigit) || cf.Length != 4 || cf[0] is not ('1' or '2' or '3' or '5' or '6' or '7')))
            throw new RegraNegocioException("CFOP deve ter 4 dígitos (ex.: 5102).");
        if (Tem("CstCsosn") && Limpo(p.CstCsosn) is { } cs && (!cs.All(char.IsAsciiDigit) || cs.Length is not (2 or 3)))
            throw new RegraNegocioException("CST deve ter 2 dígitos (regime normal) ou CSOSN 3 dígitos (Simples Nacional).");
        if (Tem("OrigemMercadoria") && p.OrigemMercadoria is < 0 or > 8) throw new RegraNegocioException("Origem da mercadoria deve ser de 0 a 8.");
        if (Tem("Setor") && !Enum.IsDefined(p.Setor)) throw new RegraNegocioException("Setor de preparo inválido.");
        if (Tem("CasasQuantidade") && p.CasasQuantidade is < 0 or > 4) throw new RegraNegocioException("As casas decimais da quantidade devem ser de 0 a 4.");
        var entrada = db.Model.FindEntityType(typeof(Produto))!;
        foreach (var campo in campos)
        {
            var valor = Normalizar(campo, Propriedades[campo].GetValue(p));
            // The limit comes from the EF model and is applied to the normalized text, so
            // surrounding spaces do not count.
            if (valor is string texto && entrada.FindProperty(campo)?.GetMaxLength() is int limite && texto.Length > limite)
                throw new RegraNegocioException($"{Rotulos[campo]}: no máximo {limite} caracteres.");
            if (valor is Enum e && !Enum.IsDefined(e.GetType(), e))
                throw new RegraNegocioException($"{Rotulos[campo]}: opção inválida.");
        }
    }

    public static string NomeSetor(SetorPreparo s) => s switch { SetorPreparo.Cozinha => "Cozinha", SetorPreparo.Bar => "Bar", SetorPreparo.Padaria => "Padaria", _ => "Nenhum" };

    private static string? Limpo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    static readonly IReadOnlyDictionary<string, string> Rotulos = new Dictionary<string, string>
    {
        ["Codigo"] = "Código", ["Nome"] = "Descrição", ["CodigoBarras"] = "EAN", ["Unidade"] = "Unidade",
        ["PrecoCusto"] = "Custo", ["PrecoVenda"] = "Venda", ["EstoqueMinimo"] = "Mínimo",
        ["CategoriaId"] = "Categoria", ["Ativo"] = "Ativo", ["Ncm"] = "NCM", ["Setor"] = "Setor de preparo",
        ["Pesavel"] = "Pesável", ["ControlaLote"] = "Controla lote", ["Cest"] = "CEST", ["Cfop"] = "CFOP",
        ["CstCsosn"] = "CST/CSOSN", ["OrigemMercadoria"] = "Origem", ["ExibirNoTotem"] = "Exibir no totem",
        ["CodigoAnp"] = "Código ANP",
        ["Tipo"] = "Tipo", ["PoliticaEstoque"] = "Política de estoque", ["Composicao"] = "Composição",
        ["PaiId"] = "Produto pai", ["EixoLinhaId"] = "Grade (linha)", ["EixoColunaId"] = "Grade (coluna)",
        ["ValorLinhaId"] = "Valor da linha", ["ValorColunaId"] = "Valor da coluna", ["PrecoProprio"] = "Preço próprio",
        ["Referencia"] = "Referência", ["MarcaId"] = "Marca", ["ColecaoId"] = "Coleção", ["FamiliaId"] = "Família",
        ["FornecedorId"] = "Fornecedor", ["Localizacao"] = "Localização", ["ConteudoLiquido"] = "Conteúdo líquido",
        ["UnidadeConteudo"] = "Unidade do conteúdo",
        ["CasasQuantidade"] = "Casas da quantidade", ["RendimentoEmbalagem"] = "Rendimento da embalagem",
        ["UnidadeRendimento"] = "Unidade do rendimento",
        ["ModoMedida"] = "Venda por medida", ["MedidaMinima"] = "Medida mínima", ["MedidaMultiplo"] = "Múltiplo da medida",
        ["MargemAlvo"] = "Margem alvo", ["MargemMinima"] = "Margem mínima", ["ComissaoPercentual"] = "Comissão",
        ["ControlaSerie"] = "Controla série", ["GarantiaDias"] = "Garantia (dias)", ["ValidadeDias"] = "Validade (dias)", ["ExigeMaioridade"] = "Exige maioridade",
        ["SemTaxaServico"] = "Sem taxa de serviço",
        ["DestinoPreparo"] = "Destino do preparo", ["EstacaoId"] = "Estação de preparo", ["CursoId"] = "Curso",
        ["TempoPreparoMin"] = "Tempo de preparo", ["DescricaoCardapio"] = "Descrição do cardápio", ["Alergenos"] = "Alérgenos",
        ["DuracaoMin"] = "Duração (min)", ["VasilhameId"] = "Vasilhame"
    };

    /// <summary>Chaves de <see cref="Rotulos"/>: usado por <see cref="Salvar(Produto, IReadOnlySet{string}, decimal, int?, string)"/> para rejeitar campo que o cadastro não grava.</summary>
    public static IReadOnlySet<string> CamposEditaveis { get; } = Rotulos.Keys.ToHashSet();

    /// <summary>Cadastro completo do formulário de produto do desktop. Campos opcionais ou de outros módulos (serviço, série) preservam o valor atual.</summary>
    public static IReadOnlySet<string> CamposBasicos { get; } = new HashSet<string>
    {
        "Codigo", "Nome", "CodigoBarras", "Unidade", "Ncm", "CategoriaId", "PrecoCusto", "PrecoVenda", "EstoqueMinimo", "Ativo",
        "Setor", "Pesavel", "ControlaLote", "Cest", "Cfop", "CstCsosn", "OrigemMercadoria"
    };

    /// <summary>
    /// Every key in Rotulos must name a public Produto property. A misspelt key stores null here
    /// and fails on first use.
    /// </summary>
    static readonly IReadOnlyDictionary<string, System.Reflection.PropertyInfo> Propriedades =
        Rotulos.Keys.ToDictionary(n => n, n => typeof(Produto).GetProperty(n)!);
}
