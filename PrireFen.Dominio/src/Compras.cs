namespace PrireFen.Dominio;

// ---------- Fornecedor: código do item no fornecedor ----------

public class VinculoFornecedor : Entidade
{
    public int FornecedorId { get; set; }
    public string CodigoFornecedor { get; set; } = "";
}

// ---------- Pedido de compra ----------

public class PedidoCompra : Entidade
{
}

public class PedidoCompraItem : Entidade
{
}

// ---------- Nota de entrada ----------

public class NotaEntrada : Entidade
{
    public int? FornecedorId { get; set; }
    public string? Numero { get; set; }
    public string? Serie { get; set; }
    public string? ChaveNfe { get; set; }   // chave de acesso da NF-e
    /// <summary>5 = cancelada: sai dos índices únicos de chave e de número.</summary>
    public short Status { get; set; }
    public string? Xml { get; set; }
}

public class NotaEntradaItem : Entidade
{
}

// Leitura da conferência da nota; a chave repetida não grava duas vezes.
public class ConferenciaLeitura : Entidade
{
    public string Chave { get; set; } = "";
    public int NotaEntradaId { get; set; }
}

// ---------- Devolução ao fornecedor ----------

public class DevolucaoFornecedor : Entidade
{
    public string? ChaveNfeExterna { get; set; }   // chave da NF-e emitida fora do sistema
}

public class DevolucaoFornecedorItem : Entidade
{
}

// Crédito com o fornecedor: o saldo fica entre zero e o valor.
public class CreditoFornecedor : Entidade
{
    public decimal Valor { get; set; }
    public decimal Saldo { get; set; }
}
