/*
 * Every method of ViagemServico, from creating a delivery trip to settling it, throws the
 * exception returned by RecursoIndisponivel.Erro with a short label for the operation, so callers
 * receive that exception and no Viagem is created or changed here.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;
public class ViagemServico
{
    public Viagem Criar(int entregadorId, IReadOnlyList<int> pedidoIds, IReadOnlyList<int> entregaIds, decimal fundo, int? caixaId, int usuarioId) =>
        throw RecursoIndisponivel.Erro("Viagem de entrega");
    public void Sair(int viagemId, int usuarioId) => throw RecursoIndisponivel.Erro("Saída da viagem");
    public void RegistrarParada(ResultadoParadaNova r, int usuarioId) => throw RecursoIndisponivel.Erro("Parada da viagem");
    public Viagem Encerrar(Guid chave, int viagemId, IReadOnlyList<ResultadoParadaNova> paradas, decimal dinheiroPrestado, decimal diaria,
        string? motivoDiferenca, int caixaId, int usuarioId, int? autorizadoPorId) =>
        throw RecursoIndisponivel.Erro("Acerto da viagem");
}
