using PrireFen.Dominio.Licenciamento;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O veredito do ciclo da licença, sem efeito colateral: recebe o que já foi lido
/// (a licença encontrada, a condição do relógio, se já houve bloqueio) e devolve a
/// situação. Ler e gravar fica com <c>ServicoLicenca</c>, que fala com o banco e com
/// os arquivos; decidir não.
/// </summary>
internal static class AvaliadorLicenca
{
    /// <summary>
    /// <paramref name="ProblemaDaChave"/> vem de quem tenta ler a chave, antes de haver
    /// licença para avaliar: chave adulterada, de outra instalação, emitida num relógio
    /// adiantado. É o motivo, nunca o estado — chave ruim não bloqueia, deixa a avaliação
    /// trabalhar; o que diz ao cliente que a chave não foi aceita é este campo e o
    /// código dela.
    /// </summary>
    /// <param name="BloqueioAplicado">
    /// Se já houve bloqueio, o último dia em que a data ainda foi reconhecida.
    /// <c>null</c> quando nunca houve.
    /// </param>
    /// <param name="CaixasDaUltimaLicenca">
    /// As caixas que a última licença dava, usadas no bloqueio quando não há licença.
    /// </param>
    internal sealed record Entrada(DateTime Agora, DateOnly Hoje, Guid Instalacao, DateOnly InstalacaoCriadaEm,
        bool InstalacaoIntegra, bool LojaJaExistia, LicencaDados? Licenca, MotivoLicenca? ProblemaDaChave,
        DateOnly? BloqueioAplicado, int CaixasDaUltimaLicenca, DateOnly DataDoServidor, bool SemChaveDeProducao,
        // Vazio nunca ganha do código gravado na chave — só um servidor informado pode divergir dele.
        string CodigoServidor);

    internal static SituacaoLicenca Avaliar(Entrada e)
    {
        var codigo = CodigoInstalacao.De(e.Instalacao);
        var licenca = e.Licenca;
        var problema = e.ProblemaDaChave;
        // A key issued for another installation is dropped here, so the evaluation-period path
        // below decides the state and only the reason records why the key was rejected.
        if (licenca is not null && licenca.Instalacao != codigo) { licenca = null; problema = MotivoLicenca.InstalacaoNaoConfere; }
        // A cancelled id is treated like a missing licence. This check runs after the installation
        // check, so when both apply, the installation mismatch is the reason kept.
        if (licenca is not null && LicencasCanceladas.Ids.Contains(licenca.Id)) { licenca = null; problema = MotivoLicenca.LicencaCancelada; }
        // RelogioAtrasado vale em todos os estados: avaliação, bloqueada e licenciada.
        var s = new SituacaoLicenca
        {
            Hoje = e.Hoje,
            DataDoComputadorPrincipal = e.DataDoServidor,
            RelogioAtrasado = e.DataDoServidor < e.Hoje.AddDays(-1),
            CodigoInstalacao = CodigoInstalacao.Formatar(codigo),
            CodigoServidor = e.CodigoServidor ?? "",
            ProblemaDaChave = problema,
            LojaJaExistia = e.LojaJaExistia,
            SemChaveDeProducao = e.SemChaveDeProducao,
        };
        if (licenca is not null)
        {
            // ServidorDiferente is set only when both the key and the caller name a server; an
            // empty caller code never counts as a mismatch.
            s = s with
            {
                Licenca = licenca,
                MaxCaixas = licenca.MaxCaixas,
                TodosOsModulos = licenca.TodosOsModulos,
                ValidaAte = licenca.ValidaAte,
                // Os módulos da chave somados aos do plano.
                Modulos = licenca.Modulos.Concat(PlanosLicenca.Obter(licenca.Plano)?.Modulos ?? []).ToHashSet(),
                Plano = PlanosLicenca.Descrever(licenca.Plano, licenca.Modulos,
                    m => Modulos.Todos.FirstOrDefault(t => t.Chave == m)?.Nome),
                ServidorDiferente = licenca.Servidor is not null && e.CodigoServidor is { Length: >0 } && licenca.Servidor != e.CodigoServidor,
            };
            // A licence with no end date is licensed with no countdown, and DiasRestantes is left
            // unset.
            if (s.ValidaAte is not { } fim) return s with { Estado = EstadoLicenca.Licenciada };
            // Whole days from today to the end date: ending 10 days from now gives 10 and AVencer;
            // 31 or more gives Licenciada; the end day itself gives 0 and is still AVencer.
            var dias = fim.DayNumber - e.Hoje.DayNumber;
            if (dias > 30)
                return s with { Estado = EstadoLicenca.Licenciada, DiasRestantes = dias };
            if (dias >= 0) return s with { Estado = EstadoLicenca.AVencer, DiasRestantes = dias };

            // Grace runs from the end date: 2 days past the end with 5 grace days leaves
            // DiasDeCarencia 3. Today equal to vaiAte is still grace with 0.
            var vaiAte = fim.AddDays(licenca.DiasCarencia);
            s = s with { CarenciaAte = vaiAte, DiasRestantes = 0 };
            return e.Hoje <= vaiAte
                ? s with { Estado = EstadoLicenca.EmCarencia, DiasDeCarencia = vaiAte.DayNumber - e.Hoje.DayNumber }
                : PrazoEncerrado(s with { DiasDeCarencia = 0 }, e, EstadoLicenca.EmCarencia, MotivoBloqueio.LicencaVencida, vaiAte);
        }

        // Sem licença válida, o prazo é de avaliação: 30 dias da instalação, 60 se a loja já existia.
        var fimDaAvaliacao = e.InstalacaoCriadaEm.AddDays(e.LojaJaExistia ? 60 : 30);
        // The evaluation period unlocks every module; there is no per-module limit until it ends.
        s = s with
        {
            Estado = EstadoLicenca.Avaliacao,
            TodosOsModulos = true,
            ValidaAte = fimDaAvaliacao,
        };
        // A record that fails its seal skips the evaluation period: the MinValue limit makes the
        // ceiling DateTime.MinValue, so PrazoEncerrado blocks at once.
        return e.InstalacaoIntegra && e.Hoje <= fimDaAvaliacao
            // Sem licença, os dias restantes são os da avaliação.
            ? s with { DiasRestantes = fimDaAvaliacao.DayNumber - e.Hoje.DayNumber }
            // A avaliação vencida tem o mesmo desfecho da licença vencida.
            : PrazoEncerrado(s with { DiasRestantes = 0 }, e, EstadoLicenca.Avaliacao,
                MotivoBloqueio.AvaliacaoEncerrada, e.InstalacaoIntegra ? fimDaAvaliacao : DateOnly.MinValue);
    }

    /// <summary>
    /// O prazo terminou: bloqueia quando já houve bloqueio aplicado a partir do limite ou
    /// quando o relógio passou do teto. No resto mantém o estado anterior, com o motivo e
    /// o bloqueio pendente até o teto.
    /// </summary>
    /// <param name="limite">O último dia em que a data ainda foi reconhecida.</param>
    private static SituacaoLicenca PrazoEncerrado(SituacaoLicenca s, Entrada e, EstadoLicenca anterior,
        MotivoBloqueio motivo, DateOnly limite)
    {
        // MinValue means there is no date to show, so PrazoEncerradoEm stays null.
        s = s with { Motivo = motivo, PrazoEncerradoEm = limite == DateOnly.MinValue ? null : limite };
        var teto = Teto(limite);
        // && binds before ||. A block recorded on or after this limit stays in force even if the
        // clock is moved back, and passing the ceiling blocks on its own.
        if (e.BloqueioAplicado is { } b && b >= limite || e.Agora >= teto)
            return s with { Estado = EstadoLicenca.Bloqueada, TodosOsModulos = false,
                            MaxCaixas = s.Licenca?.MaxCaixas ?? e.CaixasDaUltimaLicenca };
        // Before the ceiling, the previous state is kept and BloqueiaAte tells the caller when the
        // block takes effect.
        return s with { Estado = anterior, BloqueioPendente = true, BloqueiaAte = teto };
    }

    /// <summary>
    /// O teto é o limite mais três dias de folga do relógio, às 5h. Sem limite
    /// (<see cref="DateOnly.MinValue"/>) o teto já passou e o bloqueio é imediato.
    /// </summary>
    internal static DateTime Teto(DateOnly limite) => limite == DateOnly.MinValue
        ? DateTime.MinValue
        : limite.AddDays(3).ToDateTime(new TimeOnly(5, 0));

    /// <summary>A data da emissão no fuso do receptor.</summary>
    internal static DateOnly EmissaoLocal(LicencaDados l, TimeSpan fuso) =>
        DateOnly.FromDateTime(l.EmitidaEm + fuso);

    /// <summary>
    /// O motivo de <b>não aceitar uma licença</b>: instalação que não confere, licença
    /// cancelada, data do servidor muito antes da emissão ou licença vencida além da
    /// carência. <c>null</c> quando a licença é aceita.
    /// </summary>
    internal static MotivoLicenca? Recusar(LicencaDados l, string codigoInstalacao, DateOnly hoje,
        DateOnly dataDoServidor, TimeSpan fuso)
    {
        // The checks run in order and only the first failing reason is returned.
        if (l.Instalacao != codigoInstalacao) return MotivoLicenca.InstalacaoNaoConfere;
        if (LicencasCanceladas.Ids.Contains(l.Id)) return MotivoLicenca.LicencaCancelada;
        var emissao = EmissaoLocal(l, fuso);
        // A data do servidor pode ficar até dois dias antes da emissão.
        if (dataDoServidor < emissao.AddDays(-2)) return MotivoLicenca.DataDoServidorDivergente;
        // Without an end date this check never refuses.
        if (l.ValidaAte is { } fim && hoje > fim.AddDays(l.DiasCarencia))
            return MotivoLicenca.VencidaComRelogioVoltado;
        return null;
    }
}
