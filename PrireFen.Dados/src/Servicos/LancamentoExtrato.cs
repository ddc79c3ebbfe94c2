namespace PrireFen.Dados.Servicos;

/// <summary>Lançamento do extrato: débito ou crédito numa data.</summary>
public record LancamentoExtrato(DateTime Data, string Descricao, decimal Debito, decimal Credito)
{
    /// <summary>Valor do lançamento: débito menos crédito (compra positiva; pagamento e devolução negativos).</summary>
    public decimal Valor => Debito - Credito;
}
