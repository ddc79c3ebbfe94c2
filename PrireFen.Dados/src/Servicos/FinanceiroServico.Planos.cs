using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Plano de contas: código numérico hierárquico (códigos 1.1.01, 2.1.01, 4.3.03…), nome, natureza e
/// grupo da DRE. Código único no banco; contas que ninguém usou podem ser apagadas (as usadas só se
/// inativam). Natureza e grupo saem juntos de <see cref="FinanceiroTextos.NaturezaDoGrupo"/>, então
/// uma despesa não aparece como receita na DRE.
/// </summary>
public partial class FinanceiroServico
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Plano de contas padrão de um comércio/PDV: código numérico por nível — classe.grupo.subgrupo —,
    /// nomes em português e a natureza + grupo da DRE já ligados.
    /// </summary>
    private static readonly (string Codigo, string Nome, NaturezaConta Natureza, GrupoDre Grupo)[] PlanoPadrao =
    {
        // 1. RECEITAS
        ("1.1.01", "Vendas de mercadorias", NaturezaConta.Receita, GrupoDre.ReceitaBruta),
        ("1.1.02", "Prestação de serviços", NaturezaConta.Receita, GrupoDre.ReceitaBruta),
        ("1.2.01", "Rendimentos de aplicações", NaturezaConta.Receita, GrupoDre.ReceitaFinanceira),
        ("1.2.02", "Juros recebidos", NaturezaConta.Receita, GrupoDre.ReceitaFinanceira),
        ("1.2.03", "Descontos obtidos", NaturezaConta.Receita, GrupoDre.ReceitaFinanceira),
        ("1.3.01", "Outras receitas não operacionais", NaturezaConta.Receita, GrupoDre.NaoOperacional),

        // 2. DEDUÇÕES
        ("2.1.01", "Impostos sobre vendas (Simples, ICMS, PIS, COFINS)", NaturezaConta.Despesa, GrupoDre.Deducoes),
        ("2.1.02", "Devoluções e cancelamentos", NaturezaConta.Despesa, GrupoDre.Deducoes),

        // 3. CUSTOS
        ("3.1.01", "Compras de mercadorias para revenda", NaturezaConta.Despesa, GrupoDre.Cmv),

        // 4. DESPESAS OPERACIONAIS
        ("4.1.01", "Aluguel", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.1.02", "Energia elétrica", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.1.03", "Água e esgoto", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.1.04", "Internet e telefone", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.1.05", "Manutenção e reparos", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.1.06", "Material de limpeza", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.2.01", "Salários", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.2.02", "Encargos sociais (INSS, FGTS)", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.2.03", "Pró-labore", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.3.01", "Contabilidade", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.3.02", "Material de escritório", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.3.03", "Impostos e taxas (IPTU, alvará)", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.4.01", "Marketing e publicidade", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.4.02", "Fretes e entregas", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),
        ("4.4.03", "Taxas de cartão e meios de pagamento", NaturezaConta.Despesa, GrupoDre.DespesaOperacional),

        // 5. RESULTADO FINANCEIRO
        ("5.1.01", "Tarifas bancárias", NaturezaConta.Despesa, GrupoDre.DespesaFinanceira),
        ("5.1.02", "Juros pagos", NaturezaConta.Despesa, GrupoDre.DespesaFinanceira),

        // 6./7. NÃO OPERACIONAIS — Outros e IRPJ/CSLL
        ("6.1.01", "Outras despesas não operacionais", NaturezaConta.Despesa, GrupoDre.NaoOperacional),
        ("7.1.01", "IRPJ e CSLL", NaturezaConta.Despesa, GrupoDre.ImpostoLucro),
    };

    private readonly record struct Fato(DateOnly Data, string Categoria, decimal Entrada, decimal Saida, bool Previsto);

    public PlanoConta SalvarPlano(PlanoConta dados, int usuarioId)
    {
        // A null code is treated as empty and rejected below.
        var codigo = (dados.Codigo ?? "").Trim();
        if (codigo.Length == 0)
            throw new RegraNegocioException("Informe o código da conta (ex.: 4.1.07).");
        // Digits are separated by single dots, with no leading or trailing dot. "4.1.07" passes,
        // while "4..1", "4.1." and ".4" fail. The 20-character cap applies to the trimmed code.
        if (codigo.Length > 20 || !Regex.IsMatch(codigo, @"^[0-9]+(\.[0-9]+)*$"))
            throw new RegraNegocioException("Código inválido: use números separados por ponto (ex.: 4.1.07), até 20 caracteres.");

        var nome = Limpo(dados.Nome, 100) ?? throw new RegraNegocioException("Informe o nome da conta.");
        // Enum.IsDefined rejects integers cast into the enums that match no declared member.
        if (!Enum.IsDefined(typeof(NaturezaConta), dados.Natureza)
            || !Enum.IsDefined(typeof(GrupoDre), dados.GrupoDre))
            throw new RegraNegocioException("Escolha a natureza e o grupo da DRE.");
        // A null result from NaturezaDoGrupo means the group accepts either nature. Only a
        // non-null nature that differs from the chosen one is rejected.
        if (FinanceiroTextos.NaturezaDoGrupo(dados.GrupoDre) is { } natDoGrupo && natDoGrupo != dados.Natureza)
            throw new RegraNegocioException(
                $"O grupo \"{FinanceiroTextos.Grupo(dados.GrupoDre)}\" só aceita contas de {FinanceiroTextos.Natureza(natDoGrupo).ToLowerInvariant()}.");

        using var db = Banco.Criar();
        // The management check runs before any query or change, so a refused user reads and writes
        // nothing.
        ExigirGestao(db, usuarioId);

        // Excluding the account's own Id lets an edit keep its code. A new account (Id 0) is
        // checked against every row.
        if (db.PlanoContas.Any(p => p.Codigo == codigo && p.Id != dados.Id))
            throw new RegraNegocioException($"O código {codigo} já está em uso.");

        // Id 0 means create. Any other Id must exist, or the save stops before any field is
        // touched.
        PlanoConta c = dados.Id != 0
            ? (db.PlanoContas.Find(dados.Id) ?? throw new RegraNegocioException("Conta não encontrada."))
            : new PlanoConta();

        // System accounts hold PDV sale receipts that already reach the DRE through the sale
        // itself. Their nature and group are locked so they stay outside the DRE. Code, name and
        // active flag may still change.
        if (dados.Id != 0 && LerNeutros(db).Contem(c.Id))
        {
            if (c.Natureza != dados.Natureza || c.GrupoDre != dados.GrupoDre)
                throw new RegraNegocioException(
                    "Esta conta é do sistema: recebimentos de vendas do PDV que já entraram na DRE pela venda. " +
                    "Ela fica sempre fora da DRE; só o código, o nome e a situação podem mudar.");
        }
        // A natureza (receita/despesa) não pode mudar se a conta já foi usada: os lançamentos antigos
        // dela viram sinal invertido na DRE.
        if (dados.Id != 0 && c.Natureza != dados.Natureza && PlanoEmUso(db, c.Id))
            throw new RegraNegocioException(
                "Esta conta já tem lançamentos: a natureza (receita/despesa) não pode mudar. Crie outra conta.");

        // The change text must be built before the entity is overwritten below, or old and new
        // values would match. It is null for a new account. An empty result means nothing changed,
        // so no audit entry is written.
        var txt = dados.Id == 0
            ? null
            : Auditoria.Mudancas(
                ("Código", c.Codigo, codigo),
                ("Nome", c.Nome, nome),
                ("Natureza", c.Natureza, dados.Natureza),
                ("Grupo DRE", c.GrupoDre, dados.GrupoDre),
                ("Ativa", c.Ativo, dados.Ativo));
        c.Codigo = codigo;
        c.Nome = nome;
        c.Natureza = dados.Natureza;
        c.GrupoDre = dados.GrupoDre;
        c.Ativo = dados.Ativo;
        // AtualizadoEm is stamped only on edits. New rows are added without it.
        if (dados.Id == 0) db.PlanoContas.Add(c);
        else c.AtualizadoEm = DateTime.UtcNow;
        if (dados.Id == 0)
            Auditoria.Registrar(db, usuarioId, "Plano de contas: conta criada",
                $"{codigo} {nome} · {FinanceiroTextos.Grupo(c.GrupoDre)}");
        else if (!string.IsNullOrEmpty(txt))
            Auditoria.Registrar(db, usuarioId, "Plano de contas: conta alterada", $"{codigo} {nome} — {txt}");

        // The account and its audit row are saved in the same SaveChanges call, so a rejected save
        // leaves no audit entry either.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException
                                           { SqlState: Npgsql.PostgresErrorCodes.UniqueViolation })
        {
            // Corrida entre a conferência acima e o INSERT: o índice único garante a integridade.
            throw new RegraNegocioException($"O código {codigo} já está em uso.");
        }
        return c;
    }

    /// <summary>true se a conta já foi usada em título ou lançamento.</summary>
    private static bool PlanoEmUso(AppDbContext db, int id) =>
        db.Titulos.Any(t => t.PlanoContaId == id) || db.MovimentosFinanceiros.Any(m => m.PlanoContaId == id);

    /// <summary>Alterna ativo/inativo. Retorna o novo estado.</summary>
    public bool AlternarPlano(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        var c = db.PlanoContas.Find(id)
                ?? throw new RegraNegocioException("Conta não encontrada.");
        // Toggling runs no usage check, because inactivation is the path allowed for used
        // accounts.
        c.Ativo = !c.Ativo;
        c.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId, c.Ativo ? "Plano de contas: conta ativada" : "Plano de contas: conta inativada", c.ToString());
        db.SaveChanges();
        return c.Ativo;
    }

    /// <summary>Apaga a conta se ninguém a usou. Se já tem lançamento, só inativar.</summary>
    public void ExcluirPlano(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        var c = db.PlanoContas.Find(id)
                ?? throw new RegraNegocioException("Conta não encontrada.");
        // The system-account check comes before the usage check, so the user sees the more
        // specific reason.
        if (LerNeutros(db).Contem(id))
            throw new RegraNegocioException(
                "Esta conta é do sistema (recebimentos de vendas do PDV) e não pode ser excluída. Inative-a se não usar.");
        if (PlanoEmUso(db, id))
            throw new RegraNegocioException(
                "Esta conta já foi usada em lançamentos e não pode ser excluída. Inative-a em vez disso.");
        db.PlanoContas.Remove(c);
        // The entity is still in memory after Remove, so ToString can describe it for the audit
        // entry.
        Auditoria.Registrar(db, usuarioId, "Plano de contas: conta excluída", c.ToString());
        db.SaveChanges();
    }

    // ============================== Centros de custo ==============================

    /// <summary>
    /// Centros de custo para exibição: ordenados por nome. Inativos ficam de fora salvo se
    /// <paramref name="incluirInativos"/> for true (o cadastro precisa deles para reativar).
    /// </summary>
    public List<CentroCusto> ListarCentros(bool incluirInativos = false)
    {
        using var db = Banco.Criar();
        // The list is read-only and outlives the context, so tracking is turned off. Inactive
        // centres are returned only on request.
        return db.CentrosCusto.AsNoTracking()
            .Where(c => incluirInativos || c.Ativo)
            .OrderBy(c => c.Nome)
            .ToList();
    }

    /// <summary>Cria (id = 0) ou renomeia um centro. Nome único, comparado sem caixa alta.</summary>
    public CentroCusto SalvarCentro(int id, string? nome, int usuarioId)
    {
        var n = Limpo(nome, 80) ?? throw new RegraNegocioException("Informe o nome do centro de custo.");
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);

        // Both sides are lowercased, so "Loja" and "loja" count as the same centre. The centre's
        // own Id is excluded so a rename can keep the same name.
        if (db.CentrosCusto.Any(c => c.Nome.ToLower() == n.ToLower() && c.Id != id))
            throw new RegraNegocioException($"Já existe o centro de custo \"{n}\".");

        var c = id != 0
            ? (db.CentrosCusto.Find(id) ?? throw new RegraNegocioException("Centro de custo não encontrado."))
            : new CentroCusto();
        // The old name is captured before it is overwritten, for the audit diff.
        var nomeAnterior = c.Nome;
        c.Nome = n;
        if (id == 0) db.CentrosCusto.Add(c);
        else c.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId,
            id == 0 ? "Centro de custo criado" : "Centro de custo alterado",
            id == 0 ? n : Auditoria.Mudancas(("Nome", nomeAnterior, n)));
        // The database unique index covers the gap between the check above and the write. A
        // violation gets the same message as the check.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException
                                           { SqlState: Npgsql.PostgresErrorCodes.UniqueViolation })
        {
            throw new RegraNegocioException($"Já existe o centro de custo \"{n}\".");
        }
        return c;
    }

    /// <summary>Ativa/inativa um centro de custo. Retorna o novo estado.</summary>
    public bool AlternarCentro(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        var c = db.CentrosCusto.Find(id)
                ?? throw new RegraNegocioException("Centro de custo não encontrado.");
        c.Ativo = !c.Ativo;
        c.AtualizadoEm = DateTime.UtcNow;
        Auditoria.Registrar(db, usuarioId,
            c.Ativo ? "Centro de custo ativado" : "Centro de custo inativado", c.Nome);
        db.SaveChanges();
        return c.Ativo;
    }

    /// <summary>Apaga o centro só se ninguém o usou (título ou lançamento). Se já tem uso, inative-o.</summary>
    public void ExcluirCentro(int id, int usuarioId)
    {
        using var db = Banco.Criar();
        ExigirGestao(db, usuarioId);
        var c = db.CentrosCusto.Find(id)
                ?? throw new RegraNegocioException("Centro de custo não encontrado.");
        // This is the same usage rule as PlanoEmUso, applied to the centre columns. Centres
        // already used can only be inactivated.
        if (db.Titulos.Any(t => t.CentroCustoId == id)
            || db.MovimentosFinanceiros.Any(m => m.CentroCustoId == id))
            throw new RegraNegocioException(
                "Este centro de custo já foi usado em lançamentos e não pode ser excluído. Inative-o em vez disso.");
        db.CentrosCusto.Remove(c);
        Auditoria.Registrar(db, usuarioId, "Centro de custo excluído", c.Nome);
        db.SaveChanges();
    }

    // ============================== Padrões ==============================

    /// <summary>Chave do bloqueio (pg_advisory_xact_lock) que faz dois terminais criarem os padrões um de cada vez.</summary>
    private const long TravaPadroes = 4_620_050_001;

    /// <summary>
    /// Garante o plano de contas padrão (só na primeira vez: depois o plano é do lojista, e o que ele
    /// apagar não volta) e os dois planos neutros do sistema, ligados nas configurações. Roda uma
    /// vez por banco em cada execução do programa.
    /// </summary>
    public static void GarantirPadroes()
    {
        var banco = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Banco.ConnectionString)));
        if (_padroesCriadosEm == banco) return;

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        db.Database.ExecuteSql($"SELECT pg_advisory_xact_lock({TravaPadroes})");

        var config = db.Configuracoes
            .Where(c => c.Chave == ChavePadroes || c.Chave == ChavePlanoRepassePdv || c.Chave == ChavePlanoDepositoCaixa)
            .ToDictionary(c => c.Chave);
        var codigos = db.PlanoContas.Select(p => p.Codigo).ToHashSet();
        if (!config.ContainsKey(ChavePadroes))
        {
            // Código já usado pelo lojista fica como está.
            foreach (var (codigo, nome, natureza, grupo) in PlanoPadrao)
                if (codigos.Add(codigo))
                    db.PlanoContas.Add(new PlanoConta { Codigo = codigo, Nome = nome, Natureza = natureza, GrupoDre = grupo });
            db.Configuracoes.Add(new Configuracao { Chave = ChavePadroes, Valor = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) });
        }
        GarantirNeutro(db, config, codigos, ChavePlanoRepassePdv, NomeRepassePdv, "9.1.01");
        GarantirNeutro(db, config, codigos, ChavePlanoDepositoCaixa, NomeDepositoCaixa, "9.1.02");
        db.SaveChanges();
        tx.Commit();
        _padroesCriadosEm = banco;
    }

    /// <summary>
    /// Um plano neutro: o já ligado na configuração, ou o de mesmo nome, ou um novo no primeiro
    /// código livre a partir do sugerido. Fica fora da DRE (não operacional, sempre excluído pelo
    /// cálculo) e aceita crédito ou débito.
    /// </summary>
    private static void GarantirNeutro(AppDbContext db, Dictionary<string, Configuracao> config, HashSet<string> codigos,
        string chave, string nome, string codigo)
    {
        config.TryGetValue(chave, out var c);
        if (c is not null && int.TryParse(c.Valor, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            && db.PlanoContas.Any(p => p.Id == id))
            return;

        var plano = db.PlanoContas.FirstOrDefault(p => p.Nome == nome);
        if (plano is null)
        {
            var prefixo = codigo[..(codigo.LastIndexOf('.') + 1)];
            var n = int.Parse(codigo[prefixo.Length..], CultureInfo.InvariantCulture);
            while (!codigos.Add(codigo)) codigo = prefixo + (++n).ToString("00", CultureInfo.InvariantCulture);
            plano = new PlanoConta { Codigo = codigo, Nome = nome, Natureza = NaturezaConta.Receita, GrupoDre = GrupoDre.NaoOperacional };
            db.PlanoContas.Add(plano);
            // O Id do plano novo vai para a configuração.
            db.SaveChanges();
        }
        var valor = plano.Id.ToString(CultureInfo.InvariantCulture);
        if (c is null) db.Configuracoes.Add(new Configuracao { Chave = chave, Valor = valor });
        else c.Valor = valor;
    }
}
