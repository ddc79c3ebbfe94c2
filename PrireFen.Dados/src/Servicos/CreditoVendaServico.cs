/*
 * Implements the credit-sale contract so that simulating or creating an installment plan always
 * throws an unavailable-feature error, while the credit-limit check still runs against the
 * client's current balance. Cancelling and returning only throw when a credit contract row already
 * exists for the sale; otherwise they return without changing anything.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Implementação NO-OP do <see cref="ICreditoVenda"/> (crediário removido).
/// Não grava nada, exceto a VALIDAÇÃO de limite de fiado e o bloqueio de cliente/venda
/// em operações que afetariam crediário.
/// </summary>
public sealed class CreditoVendaServico : ICreditoVenda
{
    public SimulacaoCrediario Simular(AppDbContext db, int planoId, decimal valor, int parcelas,
        DateOnly hoje, int? diaFixo) =>
        throw RecursoIndisponivel.Erro("Crediário");

    public void ValidarLimite(AppDbContext db, Cliente travado, decimal valorPrazo, int usuarioId, int? autorizadoPorId)
    {
        if (!travado.Ativo) throw new RegraNegocioException($"O cliente {travado.Nome} está inativo.");

        // A limit of zero or less turns the check off, so any amount passes for an active client.
        if (travado.LimiteFiado <= 0) return; // sem limite = sem bloqueio

        var saldo = ClienteServico.Saldo(db, travado.Id, false);
        // Example: owing 80 plus 30 against a limit of 100 gives 110 and throws; a total of
        // exactly 100 passes because the comparison is strict.
        if (saldo + valorPrazo > travado.LimiteFiado)
            throw new RegraNegocioException(
                $"Limite de fiado de {travado.Nome} ultrapassado: deve {saldo:C2}, " +
                $"limite {travado.LimiteFiado:C2}.");
    }

    public ContratoCrediario CriarContrato(AppDbContext db, Venda venda, Cliente travado, PagamentoNovo pag,
        int usuarioId, int? autorizadoPorId) =>
        throw RecursoIndisponivel.Erro("Crediário");

    public void CancelarDaVenda(AppDbContext db, Venda venda, int usuarioId)
    {
        if (TemContrato(db, venda))
            throw RecursoIndisponivel.Erro("Cancelamento de venda no crediário");
    }

    public decimal AbaterDevolucao(AppDbContext db, Venda venda, decimal valor, int usuarioId)
    {
        if (!TemContrato(db, venda)) return 0;
        throw RecursoIndisponivel.Erro("Devolução de venda no crediário");
    }

    private static bool TemContrato(AppDbContext db, Venda venda) =>
        db.ContratosCrediario.AsNoTracking().Any(c => c.VendaId == venda.Id);
}
