using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Record equality compares Declarado and Contagem by reference, so two closings with identical
/// amounts held in separate collections are not equal.
/// </summary>
public sealed record FechamentoNovo(
        Guid Chave,                                // chave do fechamento
        int CaixaId,                                // caixa fechado
        int UsuarioId,                              // quem fechou
        IReadOnlyDictionary<FormaPagamento, decimal> Declarado,   // forma → valor declarado
        IReadOnlyList<(decimal Valor, int Qtd)>? Contagem = null, // contagem em espécie (valor/qtd)
        decimal? TrocoProximo = null,              // troco deixado p/ o turno seguinte
        string? Justificativa = null);             // motivo da diferença
