using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// O que liquida uma parada: o Resultado, a chave da baixa, os pagamentos registrados e
/// quem recebeu, com o motivo e o momento quando informados.
/// </summary>
public sealed record ResultadoParadaNova(
    int ParadaId,
    Guid ChaveBaixa,
    ResultadoParada Resultado,
    IReadOnlyList<PagamentoNovo> Pagamentos,
    string RecebidoPor,
    string? Motivo,
    DateTime? Em);
