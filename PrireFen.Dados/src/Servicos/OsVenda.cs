/*
 * Charging a service order throws; reversing a sale throws only when it references a service
 * order.
 */
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;

internal static class OsVenda
{
    internal static void RegistrarVenda(AppDbContext db, OrdemServico travada, Venda v)
        => throw RecursoIndisponivel.Erro("Cobrança de ordem de serviço");

    internal static void EstornarVenda(AppDbContext db, Venda v)
    { if (v.OrdemServicoId != null) throw RecursoIndisponivel.Erro("Estorno de ordem de serviço"); }
}
