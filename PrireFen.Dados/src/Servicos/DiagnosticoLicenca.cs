using PrireFen.Dominio.Licenciamento;

namespace PrireFen.Dados.Servicos;

// EstadoLicenca: a declaração completa está em Interfaces.cs.

/// <summary>Se o sistema pode rodar e por que.</summary>
public sealed record SituacaoLicenca
{
    public EstadoLicenca Estado { get; init; }
    public MotivoBloqueio Motivo { get; init; }
    public bool BloqueioPendente { get; init; }
    public DateTime? BloqueiaAte { get; init; }
    public DateOnly? PrazoEncerradoEm { get; init; }
    public LicencaDados? Licenca { get; init; }
    public MotivoLicenca? ProblemaDaChave { get; init; }
    public bool TodosOsModulos { get; init; }
    public IReadOnlySet<string> Modulos { get; init; } = new HashSet<string>();
    public string Plano { get; init; } = "";
    public int MaxCaixas { get; init; }
    public DateOnly? ValidaAte { get; init; }
    public DateOnly? CarenciaAte { get; init; }
    /// <summary>
    /// Null means no count; a lifted comparison with null is false, so no day count ever raises the
    /// seven-day warning.
    /// </summary>
    public int? DiasRestantes { get; init; }
    public int? DiasDeCarencia { get; init; }
    public DateOnly Hoje { get; init; }
    public DateOnly DataDoComputadorPrincipal { get; init; }
    public bool RelogioAtrasado { get; init; }
    public string CodigoInstalacao { get; init; } = "";
    public string CodigoServidor { get; init; } = "";
    public bool ServidorDiferente { get; init; }
    /// <summary>
    /// With a valid licence, this alone warns the administrator, whatever the days left.
    /// </summary>
    public bool LojaJaExistia { get; init; }
    public bool SemChaveDeProducao { get; init; }
    /// <summary>
    /// Defaults to true; when false, no state raises the administrator warning.
    /// </summary>
    public bool Disponivel { get; init; } = true;

    public bool Bloqueada => Estado == EstadoLicenca.Bloqueada;

    /// <summary>Se o modulo esta liberado: nunca com a licenca bloqueada.</summary>
    public bool Inclui(string modulo) =>
        !Bloqueada && (TodosOsModulos || (Licenca?.Inclui(modulo) ?? false));

    /// <summary>Se o administrador deve ser avisado: problema na licenca, bloqueio pendente, relogio
    /// atrasado, ou licenca valida a 7 dias ou menos do fim.</summary>
    public bool AvisarAdministrador =>
        Disponivel
        && (Estado is EstadoLicenca.EmCarencia or EstadoLicenca.Bloqueada
            || BloqueioPendente || RelogioAtrasado
            || (Estado is EstadoLicenca.Avaliacao or EstadoLicenca.Licenciada or EstadoLicenca.AVencer
                && (LojaJaExistia || DiasRestantes <= 7)));
}
