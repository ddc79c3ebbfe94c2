/*
 * Estimates each active tank's current fuel volume, with a text saying where the figure came from.
 * A tank with a measurement starts from the one Referencia ranks latest, minus liters dispensed
 * and plus stock received since then. A tank without one gets a capacity-proportional share of the
 * product's system stock. Results are clamped to capacity and flagged as low or estimated.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class PostoServico
{


    // ── Nível / estoques físicos ───────────────────────────

    private static List<NivelTanque> Niveis(AppDbContext db)
    {
        var tq = db.Tanques.AsNoTracking().Include(t => t.Produto).Where(t => t.Ativo).OrderBy(t => t.Numero).ToList();
        var res = new List<NivelTanque>();
        foreach (var t in tq)
        {
            // Tanks sharing this product: their count decides whether received stock can be
            // credited, and their total capacity splits the product stock.
            var irmaos = tq.Where(x => x.ProdutoId == t.ProdutoId).ToList();
            // Only the 10 newest rows by Data are considered, then re-ranked by reference moment
            // to order readings within one day.
            var ultima = db.MedicoesTanque.AsNoTracking().Where(m => m.TanqueId == t.Id)
                .OrderByDescending(m => m.Data).ThenByDescending(m => m.Id).Take(10).ToList() // pega, no mesmo dia, o momento certo
                .Select(m => new { M = m, Ref = Referencia(m) })
                .OrderByDescending(x => x.Ref).ThenByDescending(x => x.M.Id).FirstOrDefault();
            decimal nivel; string origem;
            if (ultima != null)
            {
                var desde = ultima.Ref;
                // Both finished and pending fills count as having left the tank.
                var litrosAbastecidos = db.Abastecimentos.Where(a => a.Bico.TanqueId == t.Id && a.CriadoEm >= desde && (a.Status == StatusAbastecimento.Finalizado || a.Status == StatusAbastecimento.Pendente)).Sum(a => a.Litros);
                var comprado = irmaos.Count == 1 ? EntradasLmc(db, t.ProdutoId, desde).Sum(e => e.Quantidade) : 0; // multi-tanque: não sabe qual recebeu — fica por inventário
                // E.g. 8,000 measured − 1,200 dispensed + 3,000 received = 9,800.
                nivel = ultima.M.Volume - litrosAbastecidos + comprado;
                var de = DateTime.SpecifyKind(desde, DateTimeKind.Utc).ToLocalTime();
                origem = litrosAbastecidos == 0 && comprado == 0 ? $"medição de {de:dd/MM HH:mm}" : $"estimado: medição de {de:dd/MM HH:mm} − {litrosAbastecidos.ToString("N0", PtBr)} abastecidos" + (comprado > 0 ? " + " + comprado.ToString("N0", PtBr) + " recebidos" : "");
            }
            else
            { // sem medição: usa o estoque do produto, repartido pelo tanque
                var cap = irmaos.Sum(x => x.Capacidade);
                var litrosPendentes = db.Abastecimentos.Where(a => a.Bico.TanqueId == t.Id && a.Status == StatusAbastecimento.Pendente).Sum(a => a.Litros);
                // E.g. 6,000 in stock with this tank holding 10,000 of 15,000 total capacity gives
                // 4,000, minus 500 pending = 3,500.
                nivel = (cap > 0 ? (t.Produto?.EstoqueAtual ?? 0) * t.Capacidade / cap : 0) - litrosPendentes;
                origem = litrosPendentes > 0 ? "estimado pelo estoque do sistema − " + litrosPendentes.ToString("N0", PtBr) + " pendentes de cobrança (sem medição)" : "estimado pelo estoque do sistema (sem medição)";
            }
            nivel = Math.Round(Math.Clamp(nivel, 0, t.Capacidade), 3);
            var pct = t.Capacidade > 0 ? Math.Round(nivel / t.Capacidade * 100, 1) : 0;
            // A measured level counts as estimated once any liters adjust it.
            res.Add(new NivelTanque(t, nivel, pct, pct < NivelBaixoPercentual, ultima == null || origem.StartsWith("estimado"), origem));
        }
        return res;
    }

    // momento de referência da medição dentro do seu dia
    private static DateTime Referencia(MedicaoTanque m)
    {
        var (ini, fim) = Dia(m.Data);
        var c = DateTime.SpecifyKind(m.CriadoEm, DateTimeKind.Utc);
        if (c >= ini && c < fim) return c;          // dentro desse dia
        // Entered outside its day: an opening reading counts from the day's start, any other from
        // its end.
        return m.Momento == MomentoMedicao.Abertura ? ini : fim; // digitada fora do dia — referência sintética
    }
}
