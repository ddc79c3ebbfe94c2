namespace PrireFen.Dominio;

public enum StatusInventario { EmContagem, Finalizado, Cancelado }

// Inventário de estoque: congela o saldo do sistema e o operador conta.
public class Inventario : Entidade
{
    public string Descricao { get; set; } = "";
    public int? CategoriaId { get; set; }
    public StatusInventario Status { get; set; } = StatusInventario.EmContagem;
    public int UsuarioId { get; set; }
    public DateTime? FinalizadoEm { get; set; }
    public string? Observacao { get; set; }

    // Opções do inventário: cego (oculta o saldo do sistema) e rotativo;
    // filtro guardado em FiltroJson.
    public bool Cego { get; set; }
    public bool Rotativo { get; set; }
    public string? FiltroJson { get; set; }

    // Recontagem quando a diferença supera o valor ou o percentual configurado.
    public decimal? RecontarAcimaValor { get; set; }
    /// <summary>
    /// Both thresholds are nullable; a null value turns off that recount criterion.
    /// </summary>
    public decimal? RecontarAcimaPercentual { get; set; }

    public List<InventarioItem> Itens { get; set; } = [];
}

/// <summary>
/// Has its own Id and no Entidade base, so it carries none of that base's fields.
/// </summary>
public class InventarioItem
{
    public int Id { get; set; }
    public int InventarioId { get; set; }
    public Inventario? Inventario { get; set; }
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public decimal SaldoSistema { get; set; }   // congelado ao criar o inventário
    public decimal? Contado { get; set; }       // null = item não contado ainda
    public int? UsuarioId { get; set; }         // quem contou (auditoria)
    public DateTime? ContadoEm { get; set; }

    // Segunda contagem de uma recontagem.
    public decimal? SegundaContagem { get; set; }
    public int? RecontadoPorId { get; set; }
    /// <summary>
    /// Marks the item for a second count. SegundaContagem and RecontadoPorId stay null until that
    /// count is done.
    /// </summary>
    public bool Recontar { get; set; }
}
