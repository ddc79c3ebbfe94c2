/*
 * Offers a Mapear entry point for an API route group; the empty body maps no endpoints.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Servidor;

internal static class RotasLoja
{
    public static void Mapear(RouteGroupBuilder api)
    {
    }
}
