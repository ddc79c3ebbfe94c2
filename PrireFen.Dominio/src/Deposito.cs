namespace PrireFen.Dominio;

// Depósito de estoque.
public class Deposito : Entidade
{
    public string Nome { get; set; } = "";
    public bool Ativo { get; set; } = true;
    /// <summary>
    /// Padrao and Vendavel are independent flags, so a depot can be the default without being
    /// sellable.
    /// </summary>
    public bool Padrao { get; set; }
    public bool Vendavel { get; set; } = true;

    public override string ToString() => Nome;
}

// Saldo de um produto num depósito.
public class SaldoDeposito : Entidade
{
    public int DepositoId { get; set; }
    public Deposito? Deposito { get; set; }
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public decimal Quantidade { get; set; }
}

// Transferência de um produto entre depósitos, com o usuário que a fez.
public class TransferenciaEstoque : Entidade
{
    /// <summary>
    /// There is a single ProdutoId, so moving several products makes one transfer row per product.
    /// </summary>
    public int ProdutoId { get; set; }
    public Produto? Produto { get; set; }
    public int OrigemId { get; set; }
    public Deposito? Origem { get; set; }
    public int DestinoId { get; set; }
    public Deposito? Destino { get; set; }
    public decimal Quantidade { get; set; }
    public int UsuarioId { get; set; }
    public string? Observacao { get; set; }
}
