/*
 * Mapear adds no routes to the given group and returns at once.
 */
namespace PrireFen.Desktop.Servidor;

using System.Text.Json.Serialization;

using PrireFen.Dominio;

internal static class RotasPrecos
{
    public static void Mapear(Microsoft.AspNetCore.Routing.RouteGroupBuilder api)
    {
    }
}
