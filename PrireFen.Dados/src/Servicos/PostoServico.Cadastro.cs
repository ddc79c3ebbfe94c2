/*
 * Maintains the station's fuel register: fuel products built from preset models, the tanks that
 * hold them and the nozzles fed by those tanks, plus price, ANP code and meter-reading
 * (encerrante) changes. Each write method opens its own context from Banco.Criar(), validates
 * input before touching the database, and records an Auditoria entry in the same save as the
 * change. Edits to existing tanks, nozzles and prices lock the row with SELECT … FOR UPDATE or FOR
 * NO KEY UPDATE inside a transaction, so two concurrent edits of one row run one after the other.
 * Tanks must hold an active fuel product and nozzles an existing tank, so the chain is product →
 * tank → nozzle.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Cadastro do posto: combustíveis (produtos), tanques e bicos.
/// </summary>
public partial class PostoServico
{
    public const string ChaveTolerancia = "posto.lmc.tolerancia";
    private const int TravaLmc = 884;

    /// <summary>
    /// Maps a fuelling status to its screen label. Finalizado is shown as "Vendido", and any value
    /// not listed falls back to the enum's own name.
    /// </summary>
    public static string StatusTexto(StatusAbastecimento s) => s switch
    {
        StatusAbastecimento.Pendente => "Pendente",
        StatusAbastecimento.Finalizado => "Vendido",
        StatusAbastecimento.Cancelado => "Cancelado",
        StatusAbastecimento.Afericao => "Aferição",
        _ => s.ToString()
    };

    /// <summary>
    /// Null gives false. Otherwise the unit is trimmed and upper-cased before the lookup, so " l "
    /// is checked as "L".
    /// </summary>
    public static bool EhUnidadeCombustivel(string? unidade) =>
        unidade != null && UnidadesCombustivel.Contains(unidade.Trim().ToUpperInvariant());

    /// <summary>
    /// Cria o combustível a partir do modelo escolhido: unidade, NCM e código ANP
    /// vêm do modelo (o código ANP pode ser informado no lugar do sugerido).
    /// </summary>
    public Produto CriarCombustivel(string chaveModelo, decimal precoLitro, int usuarioId,
        string? codigoAnp = null, string origem = "Desktop", decimal estoqueInicial = 0m)
    {
        var modelo = Modelos.FirstOrDefault(x => x.Chave == chaveModelo)
            ?? throw new RegraNegocioException("Escolha o combustível.");
        if (precoLitro <= 0)
            throw new RegraNegocioException("Informe o preço por litro.");
        if (estoqueInicial < 0)
            throw new RegraNegocioException("O estoque inicial não pode ser negativo.");
        if (estoqueInicial > 10_000_000m)
            throw new RegraNegocioException("Estoque inicial fora da realidade. Confira o valor.");
        // Rounds the quantity to three decimals, so 1500.12345 becomes 1500.123.
        estoqueInicial = Math.Round(estoqueInicial, 3);

        // The `??` only replaces null, so an empty or blank code passed in is not swapped for the
        // model's code. LimparAnp turns it into null and the product gets no ANP code.
        var anp = LimparAnp(codigoAnp ?? modelo.CodigoAnp);

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // The duplicate check looks only at active products, so an inactive product with the same
        // name does not block a new one.
        if (db.Produtos.Any(p => p.Nome.ToUpper() == modelo.Nome && p.Ativo))
            throw new RegraNegocioException(
                $"Já existe o produto \"{modelo.Nome}\". Use-o no cadastro do tanque.");

        // The next code is suggested outside this context and transaction, so another user can
        // take the same code first. The unique-violation catch below handles that race.
        var codigo = new ProdutoServico().SugerirProximoCodigo();
        var produto = new Produto
        {
            Codigo = codigo,
            Nome = modelo.Nome,
            Unidade = modelo.Unidade,
            Ncm = modelo.Ncm,
            CodigoAnp = anp,
            Cfop = "5656",
            PrecoVenda = Math.Round(precoLitro, 3),
            Ativo = true
        };
        db.Produtos.Add(produto);
        Auditoria.Registrar(db, usuarioId, "Produto criado",
            $"{codigo} {produto.Nome} (combustível) · {produto.Unidade} · preço {produto.PrecoVenda:N3} · " +
            $"ANP {anp ?? "(vazio)"}", origem);
        // SqlState 23505 is PostgreSQL's unique_violation. Only that case becomes a friendly retry
        // message; any other DbUpdateException goes on up.
        try
        {
            db.SaveChanges();
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException pg && pg.SqlState == "23505")
        {
            throw new RegraNegocioException("Outro usuário criou um produto com o mesmo código agora. Tente de novo.");
        }

        // O estoque inicial é o que o posto já tem no tanque: vira um movimento
        // de entrada no estoque, sem custo informado.
        if (estoqueInicial > 0)
            EstoqueServico.Aplicar(db, produto, TipoMovimento.Entrada, estoqueInicial,
                null, null, "Estoque inicial", usuarioId, origem);
        // The stock entry is applied after SaveChanges but before Commit. If it throws, the
        // disposed transaction rolls back the product and its audit row as well.
        tx.Commit();
        return produto;
    }

    /// <summary>Novo preço de venda do combustível, com histórico e auditoria.
    /// O preço de custo não é tocado.</summary>
    public Produto AlterarPreco(int produtoId, decimal novoPreco, int usuarioId, string origem = "Desktop")
    {
        if (novoPreco <= 0)
            throw new RegraNegocioException("O preço por litro deve ser maior que zero.");
        if (novoPreco > 1000m)
            throw new RegraNegocioException("Preço por litro fora da realidade. Confira o valor.");
        novoPreco = Math.Round(novoPreco, 3);

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // FOR NO KEY UPDATE holds the product row until Commit, so two concurrent price changes
        // cannot both read the same old price into their history rows.
        var p = db.Produtos.FromSqlInterpolated($"SELECT * FROM produtos WHERE id = {produtoId} FOR NO KEY UPDATE")
                    .SingleOrDefault()
                ?? throw new RegraNegocioException("Combustível não encontrado.");
        // An unchanged price writes no history and no audit row, and the transaction is simply
        // committed.
        if (p.PrecoVenda == novoPreco)
        {
            tx.Commit();
            return p;
        }

        db.HistoricoPrecos.Add(new HistoricoPreco
        {
            Produto = p,
            CustoAnterior = p.PrecoCusto, CustoNovo = p.PrecoCusto,
            VendaAnterior = p.PrecoVenda, VendaNova = novoPreco
        });
        Auditoria.Registrar(db, usuarioId, "Preço do combustível alterado",
            $"{p.Codigo} {p.Nome}: {p.PrecoVenda.ToString("N3", PtBr)} → {novoPreco.ToString("N3", PtBr)} por {p.Unidade}", origem);
        p.PrecoVenda = novoPreco;
        db.SaveChanges();
        tx.Commit();
        return p;
    }

    /// <summary>Altera o código ANP do combustível (vazio = sem código).</summary>
    public void AtualizarCodigoAnp(int produtoId, string? codigoAnp, int usuarioId)
    {
        // Validation runs before the database is opened, so a malformed code throws without any
        // query. There is no explicit transaction because there is a single SaveChanges.
        var anp = LimparAnp(codigoAnp);
        using var db = Banco.Criar();
        var p = db.Produtos.Find(produtoId)
            ?? throw new RegraNegocioException("Combustível não encontrado.");
        // This also covers clearing an already empty code, since both sides are null and nothing
        // is written.
        if (p.CodigoAnp == anp) return;
        Auditoria.Registrar(db, usuarioId, "Produto alterado", p.Codigo + " " + p.Nome + " — " +
            Auditoria.Mudancas(("Código ANP", p.CodigoAnp, anp)));
        p.CodigoAnp = anp;
        db.SaveChanges();
    }

    /// <summary>Normaliza e valida o código ANP: só dígitos, exatamente 9.
    /// Vazio vira null; código errado é recusado.</summary>
    private static string? LimparAnp(string? c)
    {
        if (string.IsNullOrWhiteSpace(c)) return null;
        var s = c.Trim();
        // Examples: " 123456789 " returns "123456789", while "12345678" and "12345678X" throw.
        if (!s.All(char.IsDigit) || s.Length != 9)
            throw new RegraNegocioException("O código ANP do produto tem 9 dígitos.");
        return s;
    }

    /// <summary>Combustíveis: produtos vendidos em litros ou m³ e os que já têm tanque, por nome.</summary>
    public List<Produto> ListarCombustiveis(bool incluirInativos = false)
    {
        using var db = Banco.Criar();
        // A product counts as fuel if its unit is a fuel unit or if any tank points at it. A
        // product with another unit that is already in a tank still appears, so it stays visible
        // for editing.
        return [.. db.Produtos.AsNoTracking()
            .Where(p => incluirInativos || p.Ativo)
            .Where(p => UnidadesCombustivel.Contains(p.Unidade.Trim().ToUpper()) || db.Tanques.Any(t => t.ProdutoId == p.Id))
            .OrderBy(p => p.Nome)];
    }

    // --- Tanques ---

    public List<Tanque> ListarTanques(bool incluirInativos = false)
    {
        using var db = Banco.Criar();
        // The product is eagerly loaded so callers can show the fuel name after the context is
        // disposed.
        return [.. db.Tanques.AsNoTracking().Include(t => t.Produto)
            .Where(t => incluirInativos || t.Ativo)
            .OrderBy(t => t.Numero)];
    }

    /// <summary>
    /// Creates the tank when dados.Id is 0 and updates it otherwise. Scalar checks come first, then
    /// product rules, then the rules that depend on the tank's history.
    /// </summary>
    public Tanque SalvarTanque(Tanque dados, int usuarioId)
    {
        if (dados.Numero <= 0)
            throw new RegraNegocioException("Informe o número do tanque.");
        if (dados.Capacidade <= 0)
            throw new RegraNegocioException("Informe a capacidade do tanque (litros).");
        if (dados.Capacidade > 1_000_000m)
            throw new RegraNegocioException("Capacidade fora da realidade. Confira o valor.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        var produto = db.Produtos.Find(dados.ProdutoId)
            ?? throw new RegraNegocioException("Escolha o combustível do tanque.");
        if (!produto.Ativo)
            throw new RegraNegocioException($"O produto \"{produto.Nome}\" está inativo.");
        if (!EhUnidadeCombustivel(produto.Unidade))
            throw new RegraNegocioException(
                $"\"{produto.Nome}\" está na unidade {produto.Unidade}. O combustível do tanque deve ser vendido em litros (L) ou m³ (GNV).");

        // This check takes no lock, so two concurrent saves can both pass it. GravarUnico is given
        // the same duplicate message for that case.
        if (db.Tanques.Any(t => t.Numero == dados.Numero && t.Id != dados.Id))
            throw new RegraNegocioException($"Já existe o tanque nº {dados.Numero}.");

        Tanque t;
        if (dados.Id == 0)
        {
            t = new Tanque();
            db.Tanques.Add(t);
        }
        else
        {
            // The row lock keeps the history checks below and the update together in one
            // transaction.
            t = db.Tanques.FromSqlInterpolated($"SELECT * FROM tanques WHERE id = {dados.Id} FOR UPDATE")
                    .SingleOrDefault()
                ?? throw new RegraNegocioException("Tanque não encontrado.");
            // Trocar o combustível de um tanque já usado embaralharia o histórico;
            // nesse caso, cadastra-se outro.
            if (t.ProdutoId != dados.ProdutoId
                && db.Abastecimentos.Any(a => db.Bicos.Any(b => b.Id == a.BicoId && b.TanqueId == t.Id)))
                throw new RegraNegocioException(
                    "Este tanque já tem abastecimentos: não é possível trocar o combustível. Inative-o e cadastre um novo.");
            // A tank can only be deactivated once none of its nozzles is active. Reactivating it
            // or saving an inactive tank again skips this check.
            if (!dados.Ativo && t.Ativo && db.Bicos.Any(b => b.TanqueId == t.Id && b.Ativo))
                throw new RegraNegocioException("Inative antes os bicos ligados a este tanque.");
        }

        // The changes are worked out before the assignments below, which overwrite the old values
        // they compare against.
        var mudancas = dados.Id == 0 ? null
            : Auditoria.Mudancas(("Número", t.Numero, dados.Numero), ("Combustível", t.ProdutoId, dados.ProdutoId),
                ("Capacidade", t.Capacidade, dados.Capacidade), ("Ativo", t.Ativo, dados.Ativo));
        t.Numero = dados.Numero;
        t.ProdutoId = produto.Id;
        t.Capacidade = Math.Round(dados.Capacidade, 3);
        // A new tank takes Ativo from the input, so it can be created already inactive.
        t.Ativo = dados.Ativo;
        Auditoria.Registrar(db, usuarioId, dados.Id == 0 ? "Tanque criado" : "Tanque alterado",
            dados.Id == 0 ? $"Tanque {t.Numero} · {produto.Nome} · {t.Capacidade:N0} {produto.Unidade}" : $"Tanque {t.Numero} — {mudancas}");
        GravarUnico(db, "Já existe um tanque com este número.");
        tx.Commit();
        return t;
    }

    public void ExcluirTanque(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        var t = db.Tanques.Find(id)
            ?? throw new RegraNegocioException("Tanque não encontrado.");
        // Any nozzle blocks deletion, even an inactive one, as does any tank measurement. Only a
        // tank never used can be removed for good.
        if (db.Bicos.Any(b => b.TanqueId == id) || db.MedicoesTanque.Any(m => m.TanqueId == id))
            throw new RegraNegocioException(
                "Este tanque tem bicos ou medições registradas e não pode ser excluído. Inative-o em vez disso.");
        db.Tanques.Remove(t);
        Auditoria.Registrar(db, usuarioId, "Tanque excluído", $"Tanque {t.Numero}");
        db.SaveChanges();
    }

    // --- Bicos ---

    public List<Bico> ListarBicos(bool incluirInativos = false)
    {
        using var db = Banco.Criar();
        // Without incluirInativos, an active nozzle is still hidden when its tank is inactive.
        return [.. db.Bicos.AsNoTracking().Include(b => b.Tanque).ThenInclude(t => t!.Produto)
            .Where(b => incluirInativos || (b.Ativo && b.Tanque!.Ativo))
            .OrderBy(b => b.Numero)];
    }

    /// <summary>
    /// Creates the nozzle when dados.Id is 0 and updates it otherwise. The meter reading is only
    /// taken from the input on creation; later saves never change it, and only AjustarEncerrante
    /// does.
    /// </summary>
    public Bico SalvarBico(Bico dados, int usuarioId)
    {
        if (dados.Numero <= 0)
            throw new RegraNegocioException("Informe o número do bico.");
        // The relational pattern matches only values of zero or less, so a value that is null does
        // not match and is accepted.
        if (dados.Bomba is <= 0)
            throw new RegraNegocioException("Número da bomba inválido.");
        if (dados.Id == 0 && dados.EncerranteAtual < 0)
            throw new RegraNegocioException("O encerrante inicial não pode ser negativo.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        var tanque = db.Tanques.Include(t => t.Produto).FirstOrDefault(t => t.Id == dados.TanqueId)
            ?? throw new RegraNegocioException("Escolha o tanque do bico.");
        // An inactive nozzle may still point at an inactive tank; only the pair active nozzle with
        // inactive tank is refused.
        if (!tanque.Ativo && dados.Ativo)
            throw new RegraNegocioException($"O tanque {tanque.Numero} está inativo.");
        if (db.Bicos.Any(b => b.Numero == dados.Numero && b.Id != dados.Id))
            throw new RegraNegocioException($"Já existe o bico nº {dados.Numero}.");

        Bico b;
        if (dados.Id == 0)
        {
            b = new Bico { EncerranteAtual = Math.Round(dados.EncerranteAtual, 3) };
            db.Bicos.Add(b);
        }
        else
        {
            b = db.Bicos.FromSqlInterpolated($"SELECT * FROM bicos WHERE id = {dados.Id} FOR UPDATE")
                    .SingleOrDefault()
                ?? throw new RegraNegocioException("Bico não encontrado.");
            // Trocar o tanque do bico com abastecimentos embaralharia o consumo
            // físico (encerrante × litros) — nesse caso, cadastra-se outro bico.
            if (b.TanqueId != dados.TanqueId && db.Abastecimentos.Any(a => a.BicoId == b.Id))
                throw new RegraNegocioException(
                    "Este bico já tem abastecimentos: não é possível trocar o tanque. Inative-o e cadastre um novo.");
            // Deactivation is blocked only by pending fuellings. Finished, cancelled and
            // calibration records do not stop it.
            if (!dados.Ativo && b.Ativo
                && db.Abastecimentos.Any(a => a.BicoId == b.Id && a.Status == StatusAbastecimento.Pendente))
                throw new RegraNegocioException("Há abastecimentos pendentes neste bico. Cobre ou cancele antes de inativá-lo.");
        }

        // Built before the assignments so it records old against new values. EncerranteAtual is
        // left out because this method never changes it on an existing nozzle.
        var mudancas = dados.Id == 0 ? null
            : Auditoria.Mudancas(("Número", b.Numero, dados.Numero), ("Bomba", b.Bomba, dados.Bomba),
                ("Tanque", b.TanqueId, dados.TanqueId), ("Ativo", b.Ativo, dados.Ativo));
        b.Numero = dados.Numero;
        b.Bomba = dados.Bomba;
        b.TanqueId = tanque.Id;
        b.Ativo = dados.Ativo;
        Auditoria.Registrar(db, usuarioId, dados.Id == 0 ? "Bico criado" : "Bico alterado", dados.Id == 0 ? $"Bico {b.Numero} · tanque {tanque.Numero} ({tanque.Produto?.Nome}) · encerrante inicial {b.EncerranteAtual:N3}" : $"Bico {b.Numero} — {mudancas}");
        GravarUnico(db, "Já existe um bico com este número.");
        tx.Commit();
        return b;
    }

    /// <summary>
    /// Ajuste do encerrante (correção excepcional): somente administradores,
    /// exige motivo e gera auditoria.
    /// </summary>
    public void AjustarEncerrante(int bicoId, decimal novo, string motivo, int usuarioId)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new RegraNegocioException("Informe o motivo do ajuste do encerrante.");
        if (novo < 0)
            throw new RegraNegocioException("O encerrante não pode ser negativo.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        // The admin check runs inside the transaction and before the row lock, so a refused user
        // never locks the nozzle.
        ExigirAdmin(db, usuarioId, "Somente administradores podem ajustar o encerrante.");
        var b = db.Bicos.FromSqlInterpolated($"SELECT * FROM bicos WHERE id = {bicoId} FOR UPDATE")
                .SingleOrDefault()
            ?? throw new RegraNegocioException("Bico não encontrado.");
        var antes = b.EncerranteAtual;
        // Any non-negative value is accepted, lower than the current one too. For example,
        // 12345.6789 is stored as 12345.679, and the audit row keeps both readings with the
        // trimmed reason.
        b.EncerranteAtual = Math.Round(novo, 3);
        Auditoria.Registrar(db, usuarioId, "Encerrante ajustado",
            $"Bico {b.Numero}: {antes.ToString("N3", PtBr)} → {b.EncerranteAtual.ToString("N3", PtBr)} · motivo: {motivo.Trim()}");
        db.SaveChanges();
        tx.Commit();
    }
}
