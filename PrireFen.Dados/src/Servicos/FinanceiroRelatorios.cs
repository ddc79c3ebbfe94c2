using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Linha de título enriquecida com pessoa, plano e saldo — serve a contas a
/// pagar, contas a receber e aos pendentes dos relatórios.</summary>
public class TituloLinha
{
    public int Id { get; init; }
    public TipoTitulo Tipo { get; init; }
    public string Descricao { get; init; } = "";
    public StatusTitulo Status { get; init; }
    public string? Documento { get; init; }

    /// <summary>Nome da pessoa ligada ao título — fornecedor, cliente ou "" se não houver.</summary>
    public string Pessoa { get; init; } = "";
    public int? FornecedorId { get; init; }
    public int? ClienteId { get; init; }
    public string? PessoaNome { get; init; }

    public int? PlanoContaId { get; init; }
    public string Plano { get; init; } = "";
    public int? CentroCustoId { get; init; }
    public string CentroCusto { get; init; } = "";

    public DateOnly Emissao { get; init; }
    public DateOnly Vencimento { get; init; }
    public decimal Valor { get; init; }
    public decimal ValorPago { get; init; }
    public decimal JurosPagos { get; init; }
    public decimal DescontosConcedidos { get; init; }
    public int Parcela { get; init; }
    public int TotalParcelas { get; init; }
    public Guid? Grupo { get; init; }

    /// <summary>Origem do título — venda, compra... — para auditoria.</summary>
    public string Origem { get; init; } = "";
    public string? Observacao { get; init; }
    public DateTime? CanceladoEm { get; init; }
    public string? MotivoCancelamento { get; init; }
    public DateTime CriadoEm { get; init; }

    /// <summary>
    /// Cancelled titles owe nothing. Overpayment is clamped, so Valor 100 with ValorPago 120 gives
    /// 0, never -20.
    /// </summary>
    public decimal Saldo => Status == StatusTitulo.Cancelado ? 0 : Math.Max(0, Valor - ValorPago);
    /// <summary>
    /// A zero balance is never overdue. The local date is read on every access, so the result can
    /// change between reads.
    /// </summary>
    public bool Vencido => Saldo > 0 && Vencimento < DateOnly.FromDateTime(DateTime.Today);
    public bool VenceHoje => Saldo > 0 && Vencimento == DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Counts calendar days, e.g. due on the 10th and read on the 13th gives 3.
    /// </summary>
    public int DiasAtraso => Vencido ? DateOnly.FromDateTime(DateTime.Today).DayNumber - Vencimento.DayNumber : 0;
    public bool EmAberto => Status is StatusTitulo.EmAberto or StatusTitulo.Parcial;

    /// <summary>Rótulo amigável para situação e pessoa, para a tela e para colunas de
    /// exportação — sem expor enum nem null.</summary>
    public string Situacao => Status switch
    {
        StatusTitulo.Cancelado => "Cancelado",
        StatusTitulo.Quitado    => Tipo == TipoTitulo.Pagar ? "Pago" : "Recebido",
        _ when Vencido          => "Vencido",
        _ when VenceHoje        => "Vence hoje",
        StatusTitulo.Parcial    => "Parcial",
        _                       => "Em aberto",
    };
    public string PessoaTexto => string.IsNullOrWhiteSpace(Pessoa) ? "—" : Pessoa;
    /// <summary>
    /// TotalParcelas of 0 or 1 both read "única"; otherwise the form is e.g. "2/3".
    /// </summary>
    public string ParcelaTexto => TotalParcelas <= 1 ? "única" : $"{Parcela}/{TotalParcelas}";
}

/// <summary>Totais dos painéis — posição a receber/pagar e vencidos.</summary>
public record ResumoTitulos(decimal AVencer, int QtdAVencer, decimal Vencido, int QtdVencidos,
    decimal VenceHoje, decimal QuitadoPeriodo, string RotuloPeriodo);

/// <summary>Linha de baixa, com o título e a conta de destino.</summary>
public class BaixaLinha
{
    public int Id { get; init; }
    public string Conta { get; init; } = "";
    public DateOnly Data { get; init; }
    public decimal Valor { get; init; }
    public decimal Juros { get; init; }
    public decimal Desconto { get; init; }
    /// <summary>
    /// Recovers the amount applied to the title. Valor 105 with Juros 5 gives 100, and Valor 90
    /// with Desconto 10 also gives 100.
    /// </summary>
    public decimal Principal => Valor - Juros + Desconto;
    public FormaPagamento Forma { get; init; }
    public string FormaNome => FormaPagamentoTexto.Nome(Forma);
    public string? Usuario { get; init; }
    public bool Estornada { get; init; }
    public DateTime? EstornadaEm { get; init; }
    public string? Observacao { get; init; }
    public DateTime CriadoEm { get; init; }
}

/// <summary>IDs dos planos neutros de caixa/PDV, para excluí-los dos relatórios de
/// conta — pagar ao PDV e depositar no caixa viram baixas de contas redundantes.</summary>
public record PlanosNeutros(int? RepassePdv, int? DepositoCaixa)
{
    public static readonly PlanosNeutros Nenhum = new(null, null);
    /// <summary>
    /// A null plan id never matches, and a null configured id matches nothing, so Nenhum excludes
    /// no plan.
    /// </summary>
    public bool Contem(int? planoId) => planoId is int id && (id == RepassePdv || id == DepositoCaixa);
}

/// <summary>Conta com o saldo calculado sobre as baixas.</summary>
public record ContaSaldo(ContaFinanceira Conta, decimal Saldo, decimal Creditos, decimal Debitos, int NaoConciliados)
{
    public string TipoNome => FinanceiroTextos.TipoConta(Conta.Tipo);
    /// <summary>
    /// Null or blank parts are dropped, so no separator is left dangling.
    /// </summary>
    public string Detalhe => string.Join(" · ", new[] { TipoNome, Conta.Banco,
        Conta.Agencia is null ? null : "ag. " + Conta.Agencia,
        Conta.Numero is null ? null : "c/c " + Conta.Numero }.Where(s => !string.IsNullOrWhiteSpace(s)));
}

/// <summary>Linha do extrato: lançamento, baixa de título, transferência ou extrato bancário.</summary>
public class LinhaExtrato
{
    public int Id { get; init; }
    public DateOnly Data { get; init; }
    public string Descricao { get; init; } = "";
    public TipoMovimentoFinanceiro Tipo { get; init; }
    public decimal Valor { get; init; }
    /// <summary>
    /// Any Tipo other than Entrada or Saida leaves both Credito and Debito null.
    /// </summary>
    public decimal? Credito => Tipo == TipoMovimentoFinanceiro.Entrada ? Valor : null;
    public decimal? Debito => Tipo == TipoMovimentoFinanceiro.Saida ? Valor : null;
    /// <summary>
    /// Settable, unlike the init-only fields, so the running balance can be filled in after the
    /// line exists.
    /// </summary>
    public decimal Saldo { get; set; }
    public string? Plano { get; init; }
    public bool Conciliado { get; init; }
    public string? IdExtrato { get; init; }
    public Guid? Transferencia { get; init; }
    public int? BaixaTituloId { get; init; }
    public bool AntesDoSaldoInicial { get; set; }
    /// <summary>
    /// Precedence is baixa, then transferência, then extrato, when more than one link is set.
    /// </summary>
    public string Origem => (BaixaTituloId != null ? "Baixa de título" : Transferencia != null ? "Transferência" : IdExtrato != null ? "Extrato bancário" : "Lançamento") + (AntesDoSaldoInicial ? " · anterior ao saldo inicial (não soma)" : "");
    public bool PodeExcluir => BaixaTituloId == null && !Conciliado;
}

public record ExtratoConta(ContaFinanceira Conta, DateOnly De, DateOnly Ate, decimal SaldoAnterior,
    List<LinhaExtrato> Linhas, decimal Creditos, decimal Debitos, decimal SaldoFinal);
