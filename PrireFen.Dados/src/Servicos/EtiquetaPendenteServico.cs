/*
 * Marcar stores nothing from its product, reason and price arguments; it only throws
 * RecursoIndisponivel's error when Modulos.Ativo reports the "etiquetas" module.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

internal static class EtiquetaPendenteServico
{
    /// <summary>Módulo de origem das etiquetas pendentes.</summary>
    internal const string Modulo = "etiquetas";
    internal static void Marcar(AppDbContext db, int produtoId, MotivoEtiqueta motivo, decimal preco)
    {
        if (Modulos.Ativo(Modulo)) throw RecursoIndisponivel.Erro("Etiquetas pendentes");
    }
}
