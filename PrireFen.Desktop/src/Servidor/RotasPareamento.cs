/*
 * Offers a Mapear entry point that receives an API route group; its body is empty, so no pairing
 * endpoint is added.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PrireFen.Dominio;
using PrireFen.Dados.Servicos;
using Microsoft.Extensions.Primitives;

namespace PrireFen.Desktop.Servidor;

internal static class RotasPareamento
{
    /// <summary>
    /// Calling this leaves the group unchanged, so its order among the other Mapear calls has no
    /// effect.
    /// </summary>
    public static void Mapear(RouteGroupBuilder api)
    {
    }
}
