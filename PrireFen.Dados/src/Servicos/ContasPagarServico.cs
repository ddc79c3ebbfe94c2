/*
 * Declares the data shapes for payables and receivables: a dashboard summary record, a projected
 * installment record, and mutable input classes for creating, editing, settling and posting
 * titles, and for generating titles from an invoice. The only computed member is the settlement's
 * moved amount. Every other default comes from property initializers, and the date defaults read
 * the local clock when each instance is constructed.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Four totals: the amount due today and the overdue amount, each split into payables and
/// receivables.
/// </summary>
public record ResumoFinanceiroPainel(
    decimal APagarHoje,
    decimal AReceberHoje,
    decimal VencidosPagar,
    decimal VencidosReceber);

public record ParcelaPrevista(int Numero, DateOnly Vencimento, decimal Valor);

/// <summary>Dados do lançamento de um título a pagar ou a receber.</summary>
public class NovoTituloDados
{
    /// <summary>
    /// A new title defaults to a payable with one installment, issue and first due date of today,
    /// and origin "Manual".
    /// </summary>
    public TipoTitulo Tipo { get; set; } = TipoTitulo.Pagar;
    public string? Documento { get; set; }
    public int? FornecedorId { get; set; }
    public int? ClienteId { get; set; }
    public string? PessoaNome { get; set; }
    public string Descricao { get; set; } = "";
    public int? PlanoContaId { get; set; }
    public int? CentroCustoId { get; set; }
    public DateOnly Emissao { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public decimal ValorTotal { get; set; }
    public int Parcelas { get; set; } = 1;
    public DateOnly PrimeiroVencimento { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>
    /// Defaults to zero here, while ContasDaNota defaults its interval to 30.
    /// </summary>
    public int IntervaloDias { get; set; }
    public string? Observacao { get; set; }
    public int? VendaId { get; set; }
    public string Origem { get; set; } = "Manual";
}

public class EdicaoTituloDados
{
    public string Descricao { get; set; } = "";
    public string? Documento { get; set; }
    public int? FornecedorId { get; set; }
    public int? ClienteId { get; set; }
    public string? PessoaNome { get; set; }
    public int? PlanoContaId { get; set; }
    public int? CentroCustoId { get; set; }
    public DateOnly Emissao { get; set; }
    public DateOnly Vencimento { get; set; }
    public decimal Valor { get; set; }
    public string? Observacao { get; set; }
}

// FiltroTitulos: a declaração completa está em FinanceiroServico.ListaTitulos.cs.

public class BaixaDados
{
    public int TituloId { get; set; }
    public DateOnly Data { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public decimal Principal { get; set; }
    public decimal Juros { get; set; }
    public decimal Desconto { get; set; }
    public FormaPagamento Forma { get; set; } = FormaPagamento.Pix;
    public int ContaFinanceiraId { get; set; }
    public string? Observacao { get; set; }
    /// <summary>
    /// Math.Round with no mode uses banker's rounding. For example, 100 principal plus 5 interest
    /// minus 10 discount gives 95. A discount larger than principal plus interest gives a negative
    /// amount.
    /// </summary>
    public decimal ValorMovimentado => Math.Round(Principal + Juros - Desconto, 2);
}

public class LancamentoDados
{
    public TipoMovimentoFinanceiro Tipo { get; set; }
    public DateOnly Data { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public int ContaFinanceiraId { get; set; }
    public string Descricao { get; set; } = "";
    public decimal Valor { get; set; }
    public int? PlanoContaId { get; set; }
    public int? CentroCustoId { get; set; }
}

/// <summary>Dados das contas geradas a partir de uma nota fiscal.</summary>
public class ContasDaNota
{
    public decimal ValorTotal { get; set; }
    public int Parcelas { get; set; } = 1;
    /// <summary>
    /// Defaults to 30 days after the day the instance is created.
    /// </summary>
    public DateOnly PrimeiroVencimento { get; set; } = DateOnly.FromDateTime(DateTime.Today.AddDays(30));
    public int IntervaloDias { get; set; } = 30;
    public int? PlanoContaId { get; set; }
    public int? CentroCustoId { get; set; }
}
