/*
 * Positional record holding a summary of one Caixa: sale and cancellation counts, totals per
 * FormaPagamento, Suprimentos, Sangrias, DinheiroEsperado and its Lancamentos.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// The last two parameters default to zero, so constructors may omit DevolucoesDinheiro and
/// QuantidadeDevolucoes.
/// </summary>
public record ResumoCaixa(
    Caixa Caixa,
    int QuantidadeVendas,
    int QuantidadeCanceladas,
    decimal TotalVendas,
    IReadOnlyList<(FormaPagamento Forma, decimal Total, int Qtd)> PorForma,
    decimal Suprimentos,
    decimal Sangrias,
    decimal DinheiroEsperado,
    List<LancamentoCaixa> Lancamentos,
    decimal DevolucoesDinheiro = 0,
    int QuantidadeDevolucoes = 0);
