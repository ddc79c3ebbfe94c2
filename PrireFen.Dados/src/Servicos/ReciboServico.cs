/*
 * Receiving a receipt and reversing one both throw the error built by RecursoIndisponivel.Erro,
 * with a description of the operation, and do no other work.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Recibo de contas: ainda não disponível nesta instalação.</summary>
public class ReciboServico
{
    public ReciboCaixa Receber(ReciboNovo r) =>
        throw RecursoIndisponivel.Erro("Recibo");

    public void Estornar(int reciboId, string motivo, int caixaAtualId, int usuarioId,
        int? autorizadoPorId) =>
        throw RecursoIndisponivel.Erro("Estorno de recibo");
}
