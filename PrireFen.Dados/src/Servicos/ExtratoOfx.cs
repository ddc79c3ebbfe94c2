using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Extrato bancário lido de um arquivo OFX.</summary>
public record ExtratoOfx
{
    public string? Banco { get; init; }
    public string? Agencia { get; init; }
    public string? Conta { get; init; }
    public DateOnly? Inicio { get; init; }
    public DateOnly? Fim { get; init; }
    public decimal? SaldoFinal { get; init; }              // LEDGERBAL
    public DateOnly? DataSaldo { get; init; }
    public List<TransacaoOfx> Transacoes { get; init; } = [];
}

/// <summary>Um lançamento do extrato: valor com sinal, negativo = débito.</summary>
public record TransacaoOfx(string Fitid, DateOnly Data, decimal Valor, string Memo, string? TipoFatura)
{
    public decimal ValorAbsoluto => Math.Abs(Valor);
    public TipoMovimentoFinanceiro TipoMovimento => Valor < 0 ? TipoMovimentoFinanceiro.Saida : TipoMovimentoFinanceiro.Entrada;
}
