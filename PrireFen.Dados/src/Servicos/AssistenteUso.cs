using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Regras de consumo do assistente de IA: quanto já se gastou no mês, quantas perguntas o
/// usuário fez hoje, e o registro de cada chamada (pra exibir no painel e travar o orçamento).
/// <para>Tudo aqui é puro o bastante pra testar sem rede: os cálculos de data recebem "agora"
/// por parâmetro, e o acesso ao banco usa o mesmo padrão de abrir/fechar dos demais serviços.</para>
/// </summary>
public static class AssistenteUso
{
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Mensagem explicando por que uma pergunta não pode ser feita agora — ou <see langword="null"/>
    /// se ela pode. O orçamento tem prioridade sobre o limite diário.
    /// </summary>
    public static string? MotivoBloqueio(decimal custoMes, decimal orcamento, int perguntasHoje, int limiteDiario)
    {
        // A budget of zero or less blocks every question. The budget is checked before the daily
        // limit, so when both are exceeded the budget message is the one shown.
        if (orcamento <= 0 || custoMes >= orcamento)
            return "O orçamento mensal do assistente (R$ " + orcamento.ToString("N2", PtBr) +
                   ") foi atingido. Um administrador pode aumentá-lo em Configurações do assistente, ou aguarde o próximo mês.";
        if (perguntasHoje >= limiteDiario)
            return $"Você atingiu o limite de {limiteDiario} perguntas por dia. Tente novamente amanhã " +
                   "ou peça a um administrador para aumentar o limite.";
        return null;
    }

    /// <summary>Início e fim (UTC) do mês corrente e de hoje, com o fuso da máquina — ver <see cref="Periodo.EmUtc"/>.</summary>
    public static (DateTime MesInicio, DateTime MesFim, DateTime DiaInicio, DateTime DiaFim)
        Janelas(DateTime agoraUtc)
    {
        // Input is taken as UTC even if its Kind is Unspecified. Month and day boundaries follow
        // the machine's local time zone, not UTC.
        var local = DateTime.SpecifyKind(agoraUtc, DateTimeKind.Utc).ToLocalTime();
        var mes = new DateTime(local.Year, local.Month, 1);
        // The month's last day is passed as an inclusive date. The queries below compare the
        // returned end with "<".
        var (mi, mf) = Periodo.EmUtc(mes, mes.AddMonths(1).AddDays(-1));
        var (di, df) = Periodo.EmUtc(local.Date, local.Date);
        return (mi, mf, di, df);
    }

    /// <summary>
    /// Situação de uso de um usuário no momento — base da faixa mostrada na tela e da checagem
    /// de bloqueio. Conta perguntas <i>enviadas</i> (sucesso ou tokens contabilizados), pra uma
    /// chamada que caiu no meio da transmissão ainda contar contra o limite diário.
    /// </summary>
    public static SituacaoUso Situacao(int usuarioId, ConfiguracaoAssistente cfg, DateTime? agoraUtc = null)
    {
        var (mi, mf, di, df) = Janelas(agoraUtc ?? DateTime.UtcNow);
        using var db = Banco.Criar();
        var doMes = db.UsosAssistente.AsNoTracking().Where(u => u.CriadoEm >= mi && u.CriadoEm < mf);
        // The cast to decimal? makes a month with no rows sum to null, then 0, rather than fail.
        var custoMes = doMes.Sum(u => (decimal?)u.CustoEstimado) ?? 0m;
        // Counts every user's successful calls, while the cost above also includes failed calls.
        var perguntasMes = doMes.Count(u => u.Sucesso);
        var perguntasHoje = db.UsosAssistente.AsNoTracking()
            .Count(u => u.UsuarioId == usuarioId && u.CriadoEm >= di && u.CriadoEm < df && (u.Sucesso || u.TokensEntrada > 0));
        return new SituacaoUso(Math.Round(custoMes, 2), perguntasMes, perguntasHoje,
                               cfg.OrcamentoMensal, cfg.LimiteDiarioUsuario);
    }

    /// <summary>Situação atual, e exceção se a pergunta não puder ser feita (desligado, orçamento ou limite).</summary>
    public static SituacaoUso ExigirDisponivel(int usuarioId, ConfiguracaoAssistente cfg, DateTime? agoraUtc = null)
    {
        // Checked before any database access, so a disabled assistant never queries usage.
        if (!cfg.Habilitado)
            throw new RegraNegocioException("O assistente de IA está desligado. Um administrador pode ligá-lo em Configurações do assistente.");
        var situacao = Situacao(usuarioId, cfg, agoraUtc);
        if (situacao.MotivoBloqueio is { } motivo)
            throw new RegraNegocioException(motivo);
        return situacao;
    }

    /// <summary>Registra uma chamada ao modelo.</summary>
    public static UsoAssistente Registrar(int usuarioId, string modelo, long tokensEntrada, long tokensSaida,
                                          decimal custo, bool sucesso)
    {
        var uso = new UsoAssistente
        {
            UsuarioId = usuarioId,
            Modelo = Cortar(string.IsNullOrWhiteSpace(modelo) ? "?" : modelo.Trim(), 60),
            TokensEntrada = (int)Math.Clamp(tokensEntrada, 0, int.MaxValue),
            TokensSaida = (int)Math.Clamp(tokensSaida, 0, int.MaxValue),
            CustoEstimado = Math.Max(0, Math.Round(custo, 4)),
            Sucesso = sucesso,
        };
        using var db = Banco.Criar();
        db.UsosAssistente.Add(uso);
        db.SaveChanges();
        return uso;
    }

    /// <summary>Consumo do mês por usuário (para a tabela do painel), maior gasto primeiro.</summary>
    public static List<UsoPorUsuario> PorUsuarioNoMes(DateTime? agoraUtc = null)
    {
        var (mi, mf, _, _) = Janelas(agoraUtc ?? DateTime.UtcNow);
        using var db = Banco.Criar();
        var agrupado = db.UsosAssistente.AsNoTracking()
            .Where(u => u.CriadoEm >= mi && u.CriadoEm < mf)
            .GroupBy(u => u.UsuarioId)
            .Select(g => new { Id = g.Key, Perguntas = g.Count(x => x.Sucesso), Custo = g.Sum(x => x.CustoEstimado) })
            .ToList();
        var ids = agrupado.Select(x => x.Id).ToList();
        // Names come from a second query. An id with no matching user shows as "Usuário {id}".
        var nomes = db.Usuarios.AsNoTracking().Where(u => ids.Contains(u.Id)).ToDictionary(u => u.Id, u => u.Nome);
        return agrupado
            .Select(x => new UsoPorUsuario(nomes.GetValueOrDefault(x.Id, $"Usuário {x.Id}"), x.Perguntas, Math.Round(x.Custo, 2)))
            .OrderByDescending(x => x.Custo)
            .ToList();
    }

    /// <summary>
    /// Returns null for null input. Otherwise it returns at most max characters.
    /// </summary>
    private static string? Cortar(string? s, int max) => s is null ? null : (s.Length <= max ? s : s[..max]);
}
