/*
 * Models dining areas and their tables. Each Ambiente keeps its own Mesa list, and each Mesa
 * points back to its area through AmbienteId, along with its floor-plan position, seats and shape.
 * PedidoMesa is a plain join row that ties an order id to a table id.
 */
namespace PrireFen.Dominio;

// ---------- Ambientes e mesas ----------

public class Ambiente : Entidade
{
    public string Nome { get; set; } = "";
    public int Ordem { get; set; }
    public bool Ativo { get; set; } = true;
    public string? ImpressoraConta { get; set; }
    public string? ImpressoraContaReserva { get; set; }
    public string? TerminalConta { get; set; }            // override do terminal de impressão

    public List<Mesa> Mesas { get; set; } = new();
}

public class Mesa : Entidade
{
    public int AmbienteId { get; set; }
    public string Numero { get; set; } = "";
    public int Lugares { get; set; } = 4;
    /// <summary>
    /// X and Y place the table on the floor plan; nothing shown here sets a unit or range for them.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// The initializer sets Quadrada, which is FormaMesa's only member and has value 1, so a new
    /// table does not hold the enum's zero default.
    /// </summary>
    public FormaMesa Forma { get; set; } = FormaMesa.Quadrada;
    public bool Ativa { get; set; } = true;
    public bool Bloqueada { get; set; }
    public string? MotivoBloqueio { get; set; }
    public int? GarcomPadraoId { get; set; }
    public string TokenQr { get; set; } = "";
    public DateTime? AguardandoLimpezaDesde { get; set; }
}

public class PedidoMesa
{
    public int Id { get; set; }
    public int PedidoId { get; set; }
    public int MesaId { get; set; }
}

// Desenho da mesa na planta; as mesas migradas nascem com 1.
public enum FormaMesa { Quadrada = 1 }
