/*
 * Registers the product and category HTTP endpoints on the API route group. Every handler runs
 * inside Rotas.Autenticado, or Rotas.AutenticadoGestao for writes, which passes the user u on to
 * the handler. Responses go through Dto, which exposes cost and margin only when Rotas.VerCusto(u)
 * allows it. Dto also emits Versao, derived from AtualizadoEm. A PUT sends Versao back, LerVersao
 * turns it into AtualizadoEm before saving, and an EdicaoSimultaneaException from Salvar is
 * answered with 409.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrireFen.Dados;
using PrireFen.Dominio;
using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.Servidor;

internal static class RotasProdutos
{
    internal static object Dto(Produto p, bool verCusto) => new
    {
        p.Id, p.Codigo, p.CodigoBarras, p.Nome, p.Unidade, CategoriaId = p.CategoriaId,
        Categoria = p.Categoria?.Nome,
        Custo = verCusto ? p.PrecoCusto : (decimal?)null,
        Venda = p.PrecoVenda,
        Estoque = p.EstoqueAtual,
        Minimo = p.EstoqueMinimo,
        p.Ativo, p.EstoqueBaixo,
        SemSaldo = !p.ControlaEstoque || p.JaTeveEntrada == false,
        Margem = verCusto ? p.MargemPercentual : (decimal?)null,
        p.ControlaLote,
        // Concorrência otimista: assinatura de atualizado_em em microssegundos, como texto.
        Versao = Versao(p.AtualizadoEm),
    };

    /// <summary>
    /// Ticks count 100 ns units, so dividing by 10 gives microseconds, and a null date gives "0".
    /// For example, 25 ticks become "2", dropping the last half microsecond.
    /// </summary>
    private static string Versao(DateTime? atualizadoEm)
        => ((atualizadoEm?.Ticks ?? 0) / 10).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static DateTime? LerVersao(string versao)
    {
        // The upper bound keeps n * 10 within DateTime.MaxValue.Ticks, so the multiplication
        // cannot overflow and the constructor cannot throw.
        if (!long.TryParse(versao, out var n) || n < 0 || n > DateTime.MaxValue.Ticks / 10)
            throw new RegraNegocioException("Versão do cadastro inválida. Abra o produto de novo.");
        // "0" maps back to null, mirroring Versao for a missing date. Otherwise the value is
        // rebuilt as Utc in whole microseconds, so "2" gives 20 ticks.
        return n == 0 ? null : new DateTime(n * 10, DateTimeKind.Utc);
    }

    public static void Mapear(RouteGroupBuilder api)
    {
        api.MapGet("/produtos", (string? busca, bool? repor, HttpContext ctx) =>
            Rotas.Autenticado(ctx, u =>
            {
                // Returns at most 100 items, and a missing repor is treated as false.
                var lista = new ProdutoServico().Listar(busca, null, false, repor ?? false, 100);
                return Results.Ok(lista.Select(p => (object)Dto(p, Rotas.VerCusto(u))));
            }));

        api.MapGet("/produtos/{id:int}", (int id, HttpContext ctx) =>
            Rotas.Autenticado(ctx, u =>
            {
                var p = new ProdutoServico().Obter(id);
                if (p is null) return Rotas.Erro("Produto não encontrado.", 404);
                // Takes movements from 90 days before the local date up to today. SpecifyKind
                // marks CriadoEm as Utc for serialization without shifting its value.
                var movs = new EstoqueServico().ListarMovimentos(DateTime.Today.AddDays(-90), DateTime.Today, id, 15)
                    .Select(m => new { m.Id, m.Tipo, m.Quantidade, m.SaldoPosterior, m.Documento,
                        m.Observacao, m.Origem, Usuario = m.Usuario?.Nome, Data = DateTime.SpecifyKind(m.CriadoEm, DateTimeKind.Utc) });
                return Results.Ok(new { produto = Dto(p, Rotas.VerCusto(u)), movimentos = movs });
            }));

        api.MapGet("/proximo-codigo", (HttpContext ctx)
            => Rotas.Autenticado(ctx, _ => Results.Ok(new { codigo = new ProdutoServico().SugerirProximoCodigo() })));

        api.MapPost("/produtos", (ProdutoReq req, HttpContext ctx) => Rotas.AutenticadoGestao(ctx, u =>
        {
            var serv = new ProdutoServico();
            var p = new Produto
            {
                Codigo = string.IsNullOrWhiteSpace(req.Codigo) ? serv.SugerirProximoCodigo() : req.Codigo!,
                Nome = (req.Nome ?? "").ToUpperInvariant(), Unidade = req.Unidade ?? "UN",
                CodigoBarras = req.CodigoBarras, CategoriaId = req.CategoriaId,
                PrecoCusto = req.Custo ?? 0, PrecoVenda = req.Venda ?? 0,
                EstoqueMinimo = req.Minimo ?? 0, Ativo = true,
            };
            // Price must be positive. A null initial stock counts as zero, but a negative one is
            // rejected.
            if (p.PrecoVenda <= 0) throw new RegraNegocioException("Informe o preço de venda.");
            if (req.EstoqueInicial is < 0) throw new RegraNegocioException("Estoque inicial inválido.");
            var criado = serv.Salvar(p, req.EstoqueInicial ?? 0, u.Id, "Mobile");
            // The response is built from a fresh Obter of the saved id, not from p.
            return Results.Ok(Dto(serv.Obter(criado.Id)!, Rotas.VerCusto(u)));
        }));

        // Edição a partir do celular (gerente/admin): só os campos enviados.
        // Versao traz a concorrência otimista: versão velha vira 409.
        api.MapPut("/produtos/{id:int}", (int id, ProdutoReq req, HttpContext ctx) => Rotas.AutenticadoGestao(ctx, u =>
        {
            var serv = new ProdutoServico();
            var p = serv.Obter(id) ?? throw new RegraNegocioException("Produto não encontrado.");
            // When Versao is omitted, the AtualizadoEm loaded from storage stays in place.
            if (req.Versao is not null) p.AtualizadoEm = LerVersao(req.Versao);
            var campos = new HashSet<string>();
            // Set skips nulls, so a field absent from the request keeps its stored value and stays
            // out of campos. A field therefore cannot be cleared through this route.
            void Set<T>(T? valor, string nome, Action<T> aplicar) { if (valor is null) return; aplicar(valor); campos.Add(nome); }
            Set(req.Codigo, nameof(Produto.Codigo), v => p.Codigo = v);
            Set(req.Nome, nameof(Produto.Nome), v => p.Nome = v.ToUpperInvariant());
            Set(req.Unidade, nameof(Produto.Unidade), v => p.Unidade = v);
            Set(req.CodigoBarras, nameof(Produto.CodigoBarras), v => p.CodigoBarras = v);
            Set(req.CategoriaId, nameof(Produto.CategoriaId), v => p.CategoriaId = v);
            Set(req.Custo, nameof(Produto.PrecoCusto), v => p.PrecoCusto = v!.Value);
            Set(req.Venda, nameof(Produto.PrecoVenda), v => p.PrecoVenda = v!.Value);
            Set(req.Minimo, nameof(Produto.EstoqueMinimo), v => p.EstoqueMinimo = v!.Value);
            Set(req.Ativo, nameof(Produto.Ativo), v => p.Ativo = v!.Value);
            // Only the changed field names and a zero stock quantity reach Salvar. Only
            // EdicaoSimultaneaException is turned into 409, so other exceptions propagate.
            try { serv.Salvar(p, campos, 0m, u.Id, "Mobile"); }
            catch (EdicaoSimultaneaException ex) { return Rotas.Erro(ex.Message, 409); }
            return Results.Ok(Dto(serv.Obter(id)!, Rotas.VerCusto(u)));
        }));

        api.MapGet("/categorias", (HttpContext ctx) =>
            Rotas.Autenticado(ctx, _ => Results.Ok(
                new CategoriaServico().Listar(false).Select(c => new { c.Id, c.Nome }))));
    }

    /// <summary>
    /// Every field is nullable so that one record can serve both POST and PUT.
    /// </summary>
    public record ProdutoReq(string? Codigo, string? Nome, string? Unidade, string? CodigoBarras,
        int? CategoriaId, decimal? Custo, decimal? Venda, decimal? Minimo, decimal? EstoqueInicial, bool? Ativo,
        string? Versao = null);
}
