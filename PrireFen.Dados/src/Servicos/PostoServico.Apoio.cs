using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;
public partial class PostoServico
{
    // ---------- LMC (ANP/SEFAZ) ----------
    //
    // Uma página por combustível por dia. Perdas/sobras acima da tolerância (0,6%) marcam a
    // página como fora da tolerância.

    /// <summary>% de tolerância entre o escritural e o medido (perdas/sobras ÷ vendido no dia).</summary>
    public const decimal ToleranciaPadrao = 0.6m;
    /// <summary>Alerta de tanque abaixo deste % da capacidade.</summary>
    public const decimal NivelBaixoPercentual = 20m;

    /// <summary>
    /// Percentual de perdas/sobras = perdas ÷ vendido.
    /// Devolve <c>null</c> quando não há base (nada vendido).
    /// </summary>
    public static decimal? PercentualLmc(decimal? perdas, decimal vendido)
        => perdas is { } p && vendido > 0
            ? Math.Round(p / vendido * 100m, 3)
            : null;

    /// <summary>
    /// Diferença fora da tolerância?
    /// Usa |perdas| ÷ vendido; sem venda, compara com o disponível do dia, e sem disponível
    /// qualquer diferença conta como fora da tolerância.
    /// </summary>
    public static bool ForaDaTolerancia(decimal? perdas, decimal vendido, decimal disponivel = 0m,
        decimal tolerancia = ToleranciaPadrao)
        => perdas is not { } p || p == 0 ? false
            : vendido > 0 ? Math.Abs(Math.Round(p / vendido * 100m, 3)) > tolerancia
            : disponivel <= 0 || Math.Abs(Math.Round(p / disponivel * 100m, 3)) > tolerancia;

    /// <summary>
    /// Received volume for one product over [iniUtc, fimUtc); the start is inclusive and the end
    /// exclusive, so back-to-back days never share an entry, and a null fimUtc leaves the range
    /// open. Sales are excluded by both Origem and Motivo, and the Observacao texts must match
    /// exactly to be excluded.
    /// </summary>
    private static IQueryable<MovimentoEstoque> EntradasLmc(AppDbContext db, int produtoId,
        DateTime iniUtc, DateTime? fimUtc = null) =>
        db.MovimentosEstoque.AsNoTracking().Where(m =>
            m.ProdutoId == produtoId && m.Tipo == TipoMovimento.Entrada && m.CriadoEm >= iniUtc
            && (fimUtc == null || m.CriadoEm < fimUtc)
            // Venda baixa o estoque num lançamento separado (Motivo = Venda) — entra no
            // “vendido do livro”, não no recebido. Também fica fora a base inicial e o estorno
            // de devolução/cancelamento, que não são recebimento real de combustível.
            && m.Origem != "Venda" && m.Motivo != MotivoMovimento.Venda
            && m.Motivo != MotivoMovimento.Devolucao && m.Motivo != MotivoMovimento.Cancelamento
            && m.Observacao != "Estoque inicial" && m.Observacao != "Cancelamento de venda");

    /// <summary>Relatório do LMC do período.</summary>
    public static Relatorios.Relatorio RelatorioLmc(IReadOnlyList<LmcPagina> paginas, string periodo)
    {
        var r = new Relatorios.Relatorio { Titulo = "LMC — Livro de Movimentação de Combustíveis", Periodo = periodo };
        // Column order must follow the value order of each row added below, or the cells land
        // under the wrong headings.
        r.Colunas.AddRange(
        [
            new("Data", Relatorios.Formato.Texto, 1),
            new("Produto", Relatorios.Formato.Texto, 2),
            new("Código ANP", Relatorios.Formato.Texto, 1),
            new("Abertura", Relatorios.Formato.Quantidade),
            new("Recebido", Relatorios.Formato.Quantidade),
            new("Vendas (bicos)", Relatorios.Formato.Quantidade),
            new("Aferições", Relatorios.Formato.Quantidade),
            new("Vendido", Relatorios.Formato.Quantidade),
            new("Escritural", Relatorios.Formato.Quantidade),
            new("Fechamento", Relatorios.Formato.Quantidade),
            new("Perdas/Sobras", Relatorios.Formato.Quantidade),
            new("% s/ vendas", Relatorios.Formato.Percentual),
            new("Situação", Relatorios.Formato.Texto),
        ]);
        // Each row carries thirteen values in column order. A page out of tolerance keeps its
        // Situacao text with a suffix appended.
        foreach (var p in paginas)
            r.Linhas.Add([p.Data.ToString("dd/MM/yyyy"), p.Produto, p.CodigoAnp, p.EstoqueAbertura,
                p.VolumeRecebido, p.VendasBruto, p.Afericoes, p.VolumeVendido, p.EstoqueEscritural,
                p.EstoqueFechamento, p.PerdasSobras, p.Percentual,
                p.Situacao + (p.ForaTolerancia ? " · fora da tolerância" : "")]);
        // An empty list still yields a report, with every count at zero.
        r.Resumo.Add(("Páginas", paginas.Count.ToString()));
        r.Resumo.Add(("Fechadas", paginas.Count(p => p.Fechado).ToString()));
        r.Resumo.Add(("Fora da tolerância", paginas.Count(p => p.ForaTolerancia).ToString()));
        return r;
    }

    /// <summary>
    /// Both arguments are midnight of d, and Periodo.EmUtc turns that pair into the UTC bounds.
    /// </summary>
    private static (DateTime, DateTime) Dia(DateOnly d) => Periodo.EmUtc(d.ToDateTime(TimeOnly.MinValue), d.ToDateTime(TimeOnly.MinValue));
    /// <summary>
    /// SpecifyKind makes the value read as UTC whatever its Kind, so a Local-kind value is still
    /// shifted. The result is the machine's local calendar day.
    /// </summary>
    private static DateOnly DiaLocal(DateTime utc) => DateOnly.FromDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());

    private static void ExigirAdmin(AppDbContext db, int usuarioId, string mensagem)
    {
        var u = db.Usuarios.Find(usuarioId);
        // A missing, inactive or non-admin user all raise the same message.
        if (u is null || !u.Ativo || u.Perfil != PerfilUsuario.Administrador)
            throw new RegraNegocioException(mensagem);
    }

    /// <summary>
    /// With no authoriser given, the acting user must be a supervisor.
    /// </summary>
    private static Usuario ExigirSupervisor(AppDbContext db, int usuarioId, int? autorizadoPorId, string mensagem)
        => Supervisor.Exigir(db, autorizadoPorId ?? usuarioId, mensagem);

    /// <summary>Grava e converte violação de unicidade em erro de regra de negócio.</summary>
    private static void GravarUnico(AppDbContext db, string mensagem)
    {
        // SqlState 23505 is PostgreSQL's unique_violation. Any other failure propagates unchanged.
        try { db.SaveChanges(); }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        { throw new RegraNegocioException(mensagem); }
    }

    // ---------- Modelos de combustível pré-definidos ----------
    // Sugestões para o cadastro de produtos: unidade, NCM e código ANP de cada combustível.

    public static readonly IReadOnlyList<CombustivelModelo> Modelos =
    [
        new("gasolina-comum", "GASOLINA COMUM", "L", "27101259", "320102001"),
        new("gasolina-aditivada", "GASOLINA ADITIVADA", "L", "27101259", "320102002"),
        new("etanol", "ETANOL HIDRATADO", "L", "22071090", "810101001"),
        new("diesel-s10", "DIESEL S10", "L", "27101921", "820101034"),
        new("diesel-s500", "DIESEL S500", "L", "27101921", "820101012"),
        new("gnv", "GNV", "M3", "27112100", "220101003"),
    ];

    private static readonly string[] UnidadesCombustivel = ["L", "LT", "LTS", "LITRO", "LITROS", "M3"];

    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
/// <summary>
/// The instance is created once and shared by every sale.
/// </summary>
public static class Fidelidade
{
    /// <summary>Serviço de fidelidade usado nas vendas.</summary>
    public static IFidelidadeVenda Atual { get; } = new FidelidadeServico();
}
