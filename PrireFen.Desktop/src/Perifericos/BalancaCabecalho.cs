/*
 * Holds the records that device operations return or carry, with an exception type for reporting
 * device failures.
 */
using System;
using SituacaoPeso = PrireFen.Dados.Servicos.SituacaoPeso;

namespace PrireFen.Desktop.Perifericos;

public sealed record ResultadoDispositivo(
    bool Sucesso,
    string Mensagem,
    decimal? PesoKg = null,
    string? Resposta = null,
    SituacaoPeso? Situacao = null)
{
    /// <summary>
    /// Builds an unsuccessful result with no weight or situation and keeps any raw device response.
    /// </summary>
    public static ResultadoDispositivo Falha(string msg, string? resposta = null) => new(false, msg, Resposta: resposta);
}

internal sealed record ContextoEnvio(string Motivo, string? Usuario, string? Dispositivo);

internal sealed class FalhaDispositivoException : Exception
{
    public FalhaDispositivoException(string mensagem) : base(mensagem) { }
}
