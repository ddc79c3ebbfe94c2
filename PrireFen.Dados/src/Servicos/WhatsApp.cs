/*
 * Building a WhatsApp link always throws; complement resolution succeeds only when nothing was
 * chosen.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static class WhatsApp
{
    public static string Link(string telefone, string texto) => throw RecursoIndisponivel.Erro("WhatsApp");
}

public static class ComplementoServico
{
    internal static (decimal acrescimo, List<PedidoItemComplemento> itens) Resolver(
        AppDbContext db, Produto p, IReadOnlyList<ComplementoEscolhido> escolhas)
    {
        // With no choices, the result is a zero addition and an empty item list.
        if (escolhas.Count != 0) throw RecursoIndisponivel.Erro("Complementos");
        return (0, new List<PedidoItemComplemento>());
    }
}
