/*
 * Fuel-dispensing records: each Abastecimento points to a Bico by BicoId, and each Bico points to
 * a Tanque by TanqueId. A new Abastecimento starts as Pendente with Origem "Manual".
 */
namespace PrireFen.Dominio;

// Abastecimentos de combustível.
public enum StatusAbastecimento { Pendente, Finalizado, Cancelado, Afericao }

/// <summary>
/// Used by MedicaoTanque.Momento to mark a tank reading as taken at opening, at closing, or on its
/// own.
/// </summary>
public enum MomentoMedicao { Abertura, Fechamento, Avulsa }

// Bico de bomba ligado a um tanque.
public class Bico : Entidade
{
    public int Numero { get; set; }
    public int? Bomba { get; set; }
    public int TanqueId { get; set; }
    public Tanque? Tanque { get; set; }
    public decimal EncerranteAtual { get; set; }
    public bool Ativo { get; set; } = true;
}

public class Abastecimento : Entidade
{
    public int BicoId { get; set; }
    public Bico? Bico { get; set; }
    public decimal Litros { get; set; }
    public decimal PrecoLitro { get; set; }
    /// <summary>
    /// Stored, not computed: nothing here derives Total from Litros and PrecoLitro, so code that
    /// sets one must keep the others consistent.
    /// </summary>
    public decimal Total { get; set; }
    public decimal EncerranteInicial { get; set; }
    public decimal EncerranteFinal { get; set; }
    public int? FrentistaId { get; set; }
    public int? VendaId { get; set; }
    public string? Placa { get; set; }
    public int? Km { get; set; }
    public int? ClienteId { get; set; }
    public StatusAbastecimento Status { get; set; } = StatusAbastecimento.Pendente;
    public string Origem { get; set; } = "Manual";
    public bool Excluido { get; set; }
}
