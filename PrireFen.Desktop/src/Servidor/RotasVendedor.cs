/*
 * Registers no routes: Mapear leaves the given route group unchanged.
 */
using Microsoft.AspNetCore.Routing;

namespace PrireFen.Desktop.Servidor;

internal static class RotasVendedor
{
    public static void Mapear(RouteGroupBuilder api)
    {
    }
}
