/*
 * Serves the fuel-station HTTP endpoints under /posto: caller permissions, the nozzle list,
 * recording a fueling, the caller's pending fuelings and tank levels. Every handler runs through
 * Posto, which first requires an authenticated user and then checks that the "posto" module is
 * active, answering 403 when it is off. Handlers return anonymous projections of the service
 * results, so the JSON field names come from these projections.
 */
namespace PrireFen.Desktop.Servidor;

using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

using AbastecimentoInfo = PrireFen.Dados.Servicos.AbastecimentoInfo;
using ModoAbastecimento = PrireFen.Dados.Servicos.ModoAbastecimento;

/// <summary>Rotas do posto de combustível (grupo /posto).</summary>
internal static class RotasPosto
{
    /// <summary>
    /// Request body for recording a fueling. Afericao counts only when it is explicitly true, so
    /// null or an absent field means a normal fueling.
    /// </summary>
    public record AbastecimentoReq(int BicoId, string? Modo, decimal Quantia, string? Placa, int? Km, bool? Afericao);

    public static void Mapear(Microsoft.AspNetCore.Routing.RouteGroupBuilder api)
    {
        var g = api.MapGroup("/posto");

        g.MapGet("/permissoes", (HttpContext ctx) => Posto(ctx, u => Results.Ok(new
        {
            Afericao = Dados.Servicos.Supervisor.Pode(u)
        })));
        // A nozzle with no tank or no product still appears, with null tank and fuel, unit "L" and
        // price 0.
        g.MapGet("/bicos", (HttpContext ctx) => Posto(ctx, _ => Results.Ok(new Dados.Servicos.PostoServico().ListarBicos(false).Select(b => new
        {
            Id = b.Id,
            Numero = b.Numero,
            Bomba = b.Bomba,
            Tanque = b.Tanque?.Numero,
            Combustivel = b.Tanque?.Produto?.Nome,
            Unidade = b.Tanque?.Produto?.Unidade ?? "L",
            Preco = b.Tanque?.Produto?.PrecoVenda ?? 0m,
            Encerrante = b.EncerranteAtual
        }))));

        g.MapPost("/abastecimentos", (AbastecimentoReq req, HttpContext ctx) => Posto(ctx, u =>
        {
            // Matching ignores case and surrounding spaces, so " Litros " selects Litros. A null
            // or unknown mode throws a business-rule exception with a message meant for the user.
            var modo = (req.Modo ?? "").Trim().ToLowerInvariant() switch
            {
                "valor" => ModoAbastecimento.Valor,
                "litros" => ModoAbastecimento.Litros,
                "encerrante" => ModoAbastecimento.Encerrante,
                _ => throw new Dominio.RegraNegocioException("Escolha como informar: valor, litros ou encerrante.")
            };
            var afericao = req.Afericao == true;
            // The supervisor check runs before Registrar, so a refused calibration records
            // nothing. When it is allowed, the caller is also recorded as the one who authorized
            // it.
            if (afericao && !Dados.Servicos.Supervisor.Pode(u))
                return Rotas.Erro("Aferição exige supervisor. Lance como abastecimento normal ou peça a um supervisor para registrar a aferição (no celular dele ou no caixa).", 403);
            var ab = new Dados.Servicos.PostoServico().Registrar(
                new Dados.Servicos.NovoAbastecimento(req.BicoId, modo, req.Quantia, req.Placa, req.Km, null, afericao),
                usuarioId: u.Id, origem: "Mobile",
                autorizadoPorId: afericao ? u.Id : null);
            return Results.Ok(new
            {
                ab.Id,
                ab.Litros,
                ab.PrecoLitro,
                ab.Total,
                ab.EncerranteInicial,
                ab.EncerranteFinal,
                ab.Placa,
                Status = Dados.Servicos.PostoServico.StatusTexto(ab.Status),
                Afericao = ab.Status == Dominio.StatusAbastecimento.Afericao
            });
        }));

        // Returns the caller's pending fuelings, newest first by Id. The count and the total and
        // litre sums cover the whole list.
        g.MapGet("/abastecimentos/meus", (HttpContext ctx) => Posto(ctx, u =>
        {
            var todos = new Dados.Servicos.PostoServico().ListarPendentes(u.Id, true);
            return Results.Ok(new
            {
                itens = todos.OrderByDescending(a => a.Id).Select(a => new
                {
                    a.Id,
                    Data = System.DateTime.SpecifyKind(a.CriadoEm, System.DateTimeKind.Utc),
                    Bico = a.BicoNumero,
                    Combustivel = a.Combustivel,
                    a.Litros,
                    a.Total,
                    a.Placa
                }),
                quantidade = todos.Count,
                total = todos.Sum(a => a.Total),
                litros = todos.Sum(a => a.Litros)
            });
        }));

        // Nível dos tanques
        g.MapGet("/tanques", (HttpContext ctx) => Posto(ctx, _ => Results.Ok(new Dados.Servicos.PostoServico().Niveis().Select(n => new
        {
            Id = n.Tanque.Id,
            Numero = n.Tanque.Numero,
            Combustivel = n.Combustivel,
            Unidade = n.Tanque.Produto?.Unidade ?? "L",
            Capacidade = n.Tanque.Capacidade,
            Volume = n.Volume,
            Percentual = n.Percentual,
            Baixo = n.Baixo,
            Origem = n.Origem
        }))));
    }

    /// <summary>
    /// Wraps each handler: authentication comes first, then the module switch, and the action runs
    /// only when both pass.
    /// </summary>
    private static IResult Posto(HttpContext ctx, Func<Dominio.Usuario, IResult> acao)
        => Rotas.Autenticado(ctx, u => Dados.Servicos.Modulos.Ativo("posto")
            ? acao(u)
            : Rotas.Erro(AvisoModulo.Texto("posto", "O módulo Posto de combustível está desligado. Peça ao administrador para ativá-lo."), 403));
}
