using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Linha do carnê simulado.
/// </summary>
/// <param name="Numero">Número sequencial da parcela no carnê.</param>
/// <param name="Vencimento">Data de vencimento.</param>
/// <param name="Valor">Valor da parcela em BRL.</param>
public sealed record ParcelaSimulada(int Numero, DateOnly Vencimento, decimal Valor);

/// <summary>
/// Resultado de simulação de crediário. Imutável (TaxaAnual é input, não output).
/// </summary>
/// <param name="Financiado">Capital financiado (Total - Entrada).</param>
/// <param name="Juros">Total de juros para o período.</param>
/// <param name="Total">Capital + juros.</param>
/// <param name="TaxaAnual">Taxa anual aplicada na simulação.</param>
/// <param name="Parcelas">Lista cronológica das parcelas geradas.</param>
public sealed record SimulacaoCrediario(
    decimal Financiado,
    decimal Juros,
    decimal Total,
    decimal TaxaAnual,
    IReadOnlyList<ParcelaSimulada> Parcelas);

/// <summary>
/// Posição de crédito do cliente.
/// Imutável; use <c>with</c> se precisar produzir variantes.
/// </summary>
/// <param name="Limite">Limite de crédito do cliente.</param>
/// <param name="Fiado">Soma das pendências em fiado em aberto.</param>
/// <param name="Crediario">Soma das parcelas de crediário em aberto.</param>
/// <param name="EmCondicional">Soma de condicionais ainda não liquidados.</param>
/// <param name="Vencido">Soma das parcelas com vencimento expirado.</param>
/// <param name="Creditos">Soma de créditos ativos vinculados.</param>
/// <param name="Disponivel">Limite menos exposição (não-crédito).</param>
/// <param name="MaiorAtrasoDias">Maior atraso ativo em dias corridos.</param>
/// <param name="Bloqueado">true quando o cliente está bloqueado.</param>
/// <param name="Motivo">Motivo do bloqueio, quando aplicável.</param>
public sealed record PosicaoCredito(
    decimal Limite,
    decimal Fiado,
    decimal Crediario,
    decimal EmCondicional,
    decimal Vencido,
    decimal Creditos,
    decimal Disponivel,
    int MaiorAtrasoDias,
    bool Bloqueado,
    string? Motivo);
