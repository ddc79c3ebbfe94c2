/*
 * Three route classes each expose a Mapear method that takes the API route group, and none of them
 * registers any route.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Servidor;

internal static class RotasQr
{
    public static void Mapear(RouteGroupBuilder api)
    {
    }
}

internal static class RotasSalao
{
    public static void Mapear(RouteGroupBuilder api)
    {
    }
}

internal static class RotasTelaCliente
{
    public static void Mapear(RouteGroupBuilder api)
    {

    }
}
