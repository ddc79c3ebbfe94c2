using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Regras do Posto: estoque físico de combustível por tanque, LMC (Livro de Movimentação de Combustível),
/// medição / fechamento de tanques e relatórios operacionais.
/// </summary>
public partial class PostoServico
{
    // ---------------------------------------------------------------------- LMC

    /// <summary>Lê as páginas do LMC de <paramref name="de"/> a <paramref name="ate"/> (inclusive),
    /// de um combustível (<paramref name="produtoId"/>) ou de todos os que têm tanque, ordenadas pelo
    /// nome do produto e pela data. Período limitado a 3 meses.</summary>
    public List<LmcPagina> LmcPeriodo(DateOnly de, DateOnly ate, int? produtoId = null)
    {
        // A reversed range is swapped instead of being rejected.
        if (ate < de) (de, ate) = (ate, de);
        // The limit is 92 days between the dates, so at most 93 pages per fuel. For example, 1 Jan
        // to 2 Apr in a non-leap year is 91 apart and is accepted.
        if (ate.DayNumber - de.DayNumber > 92)
            throw new RegraNegocioException("Escolha um período de até 3 meses.");
        var tol = Tolerancia();
        using var db = Banco.Criar();
        var produtos = db.Tanques.Where(t => produtoId == null || t.ProdutoId == produtoId)
            .Select(t => t.ProdutoId).Distinct().ToList();
        var nomes = db.Produtos.AsNoTracking().Where(p => produtos.Contains(p.Id)).ToDictionary(p => p.Id, p => p.Nome);
        var paginas = new List<LmcPagina>();
        // A product with no name found sorts with a null key.
        foreach (var pid in produtos.OrderBy(p => nomes.GetValueOrDefault(p)))
            for (var d = de; d <= ate; d = d.AddDays(1))
                paginas.Add(CalcularLmc(db, pid, d, tol));
        return paginas;
    }

    /// <summary>
    /// Fecha a página do LMC do combustível <paramref name="produtoId"/> em <paramref name="data"/>.
    /// O estoque de fechamento precisa ser informado para todos os tanques do combustível
    /// (não há fechamento parcial). A tolerância é apenas avisada, não impede
    /// o fechamento. Usa a mesma fórmula de <see cref="LmcPeriodo"/>.
    /// </summary>
    public LmcPagina FecharLmc(int produtoId, DateOnly data, string? observacao, int usuarioId)
    {
        if (data > DateOnly.FromDateTime(DateTime.Today))
            throw new RegraNegocioException("Não é possível fechar uma página de data futura.");
        var tol = Tolerancia();
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var operador = db.Usuarios.Find(usuarioId);
        // A missing or inactive user gets the same message as the Caixa profile.
        if (operador is null || !operador.Ativo || operador.Perfil == PerfilUsuario.Caixa)
            throw new RegraNegocioException("O perfil Caixa não pode fechar o LMC.");
        // FOR UPDATE below locks only an existing row. Before the first close there is no row, so
        // this exclusive lock is what stops two closers from both inserting.
        TravarLmcExclusivo(db, produtoId);
        var fech = db.LmcFechamentos.FromSqlInterpolated(
            $"SELECT * FROM lmc_fechamentos WHERE produto_id = {produtoId} AND data = {data} FOR UPDATE").SingleOrDefault();
        if (fech is { Fechado: true })
            throw new RegraNegocioException("Esta página do LMC já está fechada.");
        var pagina = CalcularLmc(db, produtoId, data, tol);
        if (pagina.Tanques.Count == 0)
            throw new RegraNegocioException("Este combustível não tem tanque cadastrado.");
        // A page with no closing total means some tank lacks its closing measurement.
        if (pagina.EstoqueFechamento is not { } fechamento)
            throw new RegraNegocioException(
                "Registre a medição de fechamento de todos os tanques deste combustível antes de fechar a página.");
        if (!pagina.AberturaCompleta)
            throw new RegraNegocioException(
                "Falta o estoque de abertura de algum tanque. Registre a medição de abertura de todos os " +
                "tanques (ou o fechamento do dia anterior / feche a página da véspera) antes de fechar esta página.");
        // A reopened page keeps its row, which is overwritten here instead of adding a second one.
        var fechamentoLmc = fech ?? new LmcFechamento { ProdutoId = produtoId, Data = data };
        if (fech is null) db.LmcFechamentos.Add(fechamentoLmc);
        fechamentoLmc.EstoqueAbertura = pagina.EstoqueAbertura;
        fechamentoLmc.VolumeRecebido = pagina.VolumeRecebido;
        fechamentoLmc.VolumeVendido = pagina.VolumeVendido;
        fechamentoLmc.EstoqueEscritural = pagina.EstoqueEscritural;
        fechamentoLmc.EstoqueFechamento = fechamento;
        fechamentoLmc.PerdasSobras = pagina.PerdasSobras ?? 0m;
        fechamentoLmc.AberturaCompleta = pagina.AberturaCompleta;
        fechamentoLmc.Fechado = true;
        fechamentoLmc.UsuarioId = usuarioId;
        var obs = string.IsNullOrWhiteSpace(observacao) ? null : observacao.Trim();
        // The note is trimmed, stored as null when blank, and cut to 500 characters.
        fechamentoLmc.Observacao = obs is { Length: > 500 } ? obs[..500] : obs;
        Auditoria.Registrar(db, usuarioId, "LMC fechado",
            $"{pagina.Produto} · {data:dd/MM/yyyy} · abertura {pagina.EstoqueAbertura.ToString("N3", PtBr)} · " +
            $"recebido {pagina.VolumeRecebido.ToString("N3", PtBr)} · vendido {pagina.VolumeVendido.ToString("N3", PtBr)} · " +
            $"escritural {pagina.EstoqueEscritural.ToString("N3", PtBr)} · fechamento {fechamento.ToString("N3", PtBr)} · " +
            $"perdas/sobras {(pagina.PerdasSobras ?? 0m).ToString("N3", PtBr)}" +
            $"{(pagina.Percentual is { } pc ? $" ({pc.ToString("N2", PtBr)}%)" : "")}" +
            $"{(pagina.ForaTolerancia ? " · fora da tolerância" : "")}");
        // A duplicate key (23505) can still arise on insert, and it is reported as a close made by
        // another user.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            throw new RegraNegocioException("Esta página acabou de ser fechada por outro usuário.");
        }
        tx.Commit();
        // Recomputed after commit with a new context, so the returned page shows the stored close.
        return CalcularLmc(Banco.Criar(), produtoId, data, tol, true);
    }

    /// <summary>Reabre uma página do LMC, para o usuário (administrador) fechá-la novamente.</summary>
    public void ReabrirLmc(int produtoId, DateOnly data, string? motivo, int usuarioId)
    {
        if (string.IsNullOrWhiteSpace(motivo))
            throw new RegraNegocioException("Informe o motivo da reabertura.");
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        ExigirAdmin(db, usuarioId, "Somente administradores podem reabrir uma página do LMC.");
        TravarLmcExclusivo(db, produtoId);
        var fech = db.LmcFechamentos.FromSqlInterpolated(
            $"SELECT * FROM lmc_fechamentos WHERE produto_id = {produtoId} AND data = {data} FOR UPDATE").SingleOrDefault();
        if (fech is not { Fechado: true })
            throw new RegraNegocioException("Esta página do LMC não está fechada.");
        // Only the flag is cleared. The stored figures stay until the page is closed again.
        fech.Fechado = false;
        fech.UsuarioId = usuarioId;
        var produto = db.Produtos.Where(p => p.Id == produtoId).Select(p => p.Nome).FirstOrDefault();
        Auditoria.Registrar(db, usuarioId, "LMC reaberto", $"{produto} · {data:dd/MM/yyyy} · motivo: {motivo.Trim()}");
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>Indica se a página do LMC do produto na data está fechada (consulta sem trava).</summary>
    internal static bool PaginaFechada(AppDbContext db, int produtoId, DateOnly data) =>
        db.LmcFechamentos.Any(l => l.ProdutoId == produtoId && l.Data == data && l.Fechado);

    /// <summary>Trava exclusiva do LMC do produto, até o fim da transação.</summary>
    private static void TravarLmcExclusivo(AppDbContext db, int produtoId) =>
        db.Database.ExecuteSqlInterpolated($"SELECT pg_advisory_xact_lock({TravaLmc}, {produtoId})");

    /// <summary>Toma a trava compartilhada do LMC do produto (até o fim da transação) e indica se a
    /// página da data está fechada.</summary>
    internal static bool TravarPaginaFechada(AppDbContext db, int produtoId, DateOnly data)
    {
        // Shared lock: stock entries can run concurrently with each other, but they wait while a
        // close or reopen holds the exclusive lock on the same product. It is released only when
        // the transaction ends, so the caller must already be inside one.
        db.Database.ExecuteSqlInterpolated($"SELECT pg_advisory_xact_lock_shared({TravaLmc}, {produtoId})");
        return PaginaFechada(db, produtoId, data);
    }

    /// <summary>Impede a entrada de combustível cuja página do LMC de hoje já foi fechada.</summary>
    internal static void ExigirLmcAbertoParaEntrada(AppDbContext db, IEnumerable<Produto> produtos)
    {
        var ids = produtos.Select(p => p.Id).Distinct().ToList();
        // If no product is given, or none has a tank, no lock is taken and nothing is checked.
        if (ids.Count == 0) return;
        var comTanque = db.Tanques.AsNoTracking().Where(t => ids.Contains(t.ProdutoId))
            .Select(t => t.ProdutoId).Distinct().OrderBy(i => i).ToList();
        if (comTanque.Count == 0) return;
        var hoje = DateOnly.FromDateTime(DateTime.Now);
        foreach (var id in comTanque)
        {
            if (TravarPaginaFechada(db, id, hoje))
            {
                // The id came from produtos, so First always finds it.
                var nome = produtos.First(p => p.Id == id).Nome;
                throw new RegraNegocioException(
                    "A página do LMC de hoje de " + nome + " já foi fechada: a entrada mudaria o volume recebido " +
                    "de uma página fechada. Peça a um administrador para reabri-la (Posto → LMC) e lance de novo.");
            }
        }
    }
}
