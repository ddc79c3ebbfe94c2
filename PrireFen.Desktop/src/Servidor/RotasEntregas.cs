/*
 * Defines a delivery route class whose mapping method registers nothing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PrireFen.Desktop.Servidor;

internal static class RotasEntregas
{
    public static void Mapear(RouteGroupBuilder api) { }
}
