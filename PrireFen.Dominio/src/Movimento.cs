namespace PrireFen.Dominio;

/// <summary>Ajuste e Inventario levam em Quantidade o novo saldo, não a diferença.</summary>
public enum TipoMovimento { Entrada, Saida, Ajuste, Inventario, Devolucao }

/// <summary>
/// Motivo do movimento que não é venda. 1 a 5 são as perdas do índice ix_movimentos_perdas.
/// </summary>
public enum MotivoMovimento
{
    Perda = 1, Quebra, Vencimento, Furto, Consumo,
    Devolucao, Transferencia, Inventario, Producao, Calibracao,
    Fracionamento, DevolucaoFornecedor, SaldoInicial, Cortesia,
    Ajuste, Venda, Cancelamento
}

/// <summary>Mudança de preço de um produto, guardada ANTES/DEPOIS para auditoria.</summary>
public class HistoricoPreco : Entidade
{
    public int ProdutoId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning; the property stays null until it is loaded or
    /// assigned.
    /// </summary>
    public Produto Produto { get; set; } = null!;
    /// <summary>
    /// Both before and after values are stored for cost and for sale, even when only one of them
    /// changed.
    /// </summary>
    public decimal CustoAnterior { get; set; }
    public decimal CustoNovo { get; set; }
    public decimal VendaAnterior { get; set; }
    public decimal VendaNova { get; set; }
    public int? UsuarioId { get; set; }
    public string? Origem { get; set; }            // ex.: "Nota de entrada 12345"
    public string? Motivo { get; set; }
}

public class MovimentoEstoque : Entidade
{
    public int ProdutoId { get; set; }
    public Produto Produto { get; set; } = null!;
    public TipoMovimento Tipo { get; set; }
    public decimal Quantidade { get; set; }
    /// <summary>
    /// Nothing here checks these balances against Quantidade; whoever creates the movement must
    /// fill both.
    /// </summary>
    public decimal SaldoAnterior { get; set; }
    public decimal SaldoPosterior { get; set; }
    public decimal? CustoUnitario { get; set; }
    public string? Documento { get; set; }
    public string? Observacao { get; set; }
    public int? FornecedorId { get; set; }
    public Fornecedor? Fornecedor { get; set; }
    public int? UsuarioId { get; set; }
    public Usuario? Usuario { get; set; }
    /// <summary>De onde veio o movimento (ex.: "Nota de entrada 12345"), para rastrear.</summary>
    public string? Origem { get; set; }
    /// <summary>Motivo do consumo que não é venda.</summary>
    public MotivoMovimento Motivo { get; set; }
    /// <summary>Lote do movimento; NULL = sem lote.</summary>
    public int? LoteId { get; set; }
}
