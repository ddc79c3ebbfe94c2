/*
 * Registers no agenda routes; Mapear leaves the group unchanged.
 */
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Servidor;

internal static class RotasAgenda
{
    public static void Mapear(Microsoft.AspNetCore.Routing.RouteGroupBuilder api) { }
}
