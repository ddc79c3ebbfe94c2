/*
 * Offers a Mapear hook that takes an API route group and adds no routes to it.
 */
using Microsoft.AspNetCore.Routing;

namespace PrireFen.Desktop.Servidor;

internal static class RotasGestor
{
    public static void Mapear(RouteGroupBuilder api)
    {
    }
}
