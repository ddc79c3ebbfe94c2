using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

// Rotina 25.3 — consultas do PDV touch (reabertura de pedido pelo nº/comanda e
// movimentos do Abastecer). Só leitura: toda escrita de pedido continua passando
// por `PedidoServico` (pipeline único), para o caixa sair preenchido igual à Venda.
public class PdvConsultaServico
{
    public static string TipoTexto(TipoPedido t) => t switch
    {
        TipoPedido.Comanda => "Comanda",
        TipoPedido.Mesa => "Mesa",
        TipoPedido.Balcao => "Balcão",
        TipoPedido.Delivery => "Delivery",
        TipoPedido.Retirada => "Retirada",
        TipoPedido.Totem => "Totem",
        _ => "Pedido",
    };

    /// <summary>"Comanda C7", "Balcão · senha 12" ou "Mesa nº 3" (se não houver ID de exibição).</summary>
    public static string ReferenciaPedido(Pedido p)
    {
        var t = TipoTexto(p.Tipo);
        // The display ID wins over the ticket, and the ticket wins over the order id.
        if (!string.IsNullOrWhiteSpace(p.Identificador)) return $"{t} {p.Identificador}";
        if (p.Senha is int s) return $"{t} · senha {s}";
        return $"{t} nº {p.Id}";
    }

    /// <summary>
    /// Busca pedidos em aberto. O termo pode ser: o ID de exibição exato ("C7"), a senha do
    /// dia ("12", só quem foi criado hoje — a senha do dia zera na virada), ou o número do
    /// pedido ("#104"). Retorna até 30, do mais novo ao mais antigo, com os itens.
    /// </summary>
    public List<Pedido> BuscarPedidos(string termo)
    {
        var t = (termo ?? "").Trim();
        if (t.Length == 0) return [];
        // "#104" and "104" run the same search.
        if (t.StartsWith('#')) t = t[1..].Trim();

        using var db = Banco.Criar();
        var ativos = db.Pedidos.AsNoTracking()
            .Where(p => p.Status != StatusPedido.Finalizado && p.Status != StatusPedido.Cancelado);

        var achados = new List<Pedido>();
        // Exato case-insensitive do ID de exibição ("c7" acha "C7").
        var tu = t.ToUpperInvariant();
        achados.AddRange(ativos.Where(p => p.Identificador != null && p.Identificador.ToUpper() == tu).ToList());
        // Número puro → senha (hoje) e/ou id do pedido.
        if (int.TryParse(t, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n))
        {
            // Start of today in local time, converted to UTC for the comparison with CriadoEm. The
            // daily ticket restarts each day, so orders from earlier days that carry the same
            // ticket number are left out.
            var hoje = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Local).ToUniversalTime();
            achados.AddRange(ativos.Where(p => p.Senha == n && p.CriadoEm >= hoje).ToList());
            achados.AddRange(ativos.Where(p => p.Id == n).ToList());
        }

        // One order can match by display ID, ticket and id at once, so ids are deduplicated. The
        // second query loads items and keeps the 30 highest ids, newest first.
        var ids = achados.Select(p => p.Id).Distinct().ToList();
        return db.Pedidos.AsNoTracking().Include(p => p.Itens)
            .Where(p => ids.Contains(p.Id))
            .OrderByDescending(p => p.Id)
            .Take(30)
            .ToList();
    }

    /// <summary>Pedido com itens e produtos (reabertura). Null se não existir.</summary>
    public Pedido? ObterPedido(int id)
    {
        using var db = Banco.Criar();
        return db.Pedidos.AsNoTracking().Include(p => p.Itens).ThenInclude(i => i.Produto)
            .FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Abastecimentos pendentes — todos os AUTORIZADOS ainda não integrados ao PDV.</summary>
    public List<AbastecimentoPdv> AbastecimentosPendentes() => Abastecimentos(null);

    /// <summary>Abastecimentos específicos (os autorizados na tela de Abastecer). A lista é um
    /// snapshot e eles podem ter sido integrados entre carregar e clicar Integrar: só voltam
    /// os que ainda estão autorizados.</summary>
    public List<AbastecimentoPdv> ObterAbastecimentos(IEnumerable<int> ids)
        => Abastecimentos(ids.Distinct().ToList());

    private static List<AbastecimentoPdv> Abastecimentos(List<int>? ids)
    {
        using var db = Banco.Criar();
        IQueryable<Abastecimento> q = db.Abastecimentos.AsNoTracking()
            .Include(a => a.Bico).ThenInclude(b => b!.Tanque).ThenInclude(t => t!.Produto);
        q = ids == null
            ? q.Where(a => a.Status == StatusAbastecimento.Pendente)
            : q.Where(a => ids.Contains(a.Id));
        // At most 300 rows, lowest ids first.
        var rows = q.OrderBy(a => a.Id).Take(300).ToList();

        // Frentistas em lote: o nome do responsável entra no lançamento.
        var idsFrentista = rows.Where(a => a.FrentistaId.HasValue).Select(a => a.FrentistaId!.Value).Distinct().ToList();
        // One query fetches all attendant names. An attendant id absent from Usuarios gives a null
        // name.
        var nomes = db.Usuarios.AsNoTracking().Where(u => idsFrentista.Contains(u.Id))
            .ToDictionary(u => u.Id, u => u.Nome);

        // Rows with no nozzle, tank or product are dropped. When specific ids were asked for, any
        // of them no longer Authorised is dropped here too, so a stale screen list cannot return
        // one already integrated.
        return rows.Where(a => a.Bico?.Tanque?.Produto != null && (ids == null || a.Status == StatusAbastecimento.Pendente))
            .Select(a => new AbastecimentoPdv(
                a.Id, a.CriadoEm, a.Bico!.Numero, a.Bico.Bomba, a.Bico.Tanque!.Produto!,
                a.Litros, a.PrecoLitro, a.Total, a.Placa,
                a.FrentistaId is int f ? nomes.GetValueOrDefault(f) : null,
                a.ClienteId))
            .ToList();
    }

    /// <summary>
    /// Produto de venda de balança pelo EAN estendido (prefixo + PLU).
    /// </summary>
    public Produto? ProdutoPorCodigoBalanca(string codigo)
    {
        using var db = Banco.Criar();
        return ResolvedorCodigo.ProdutoBalanca(db, (codigo ?? "").Trim());
    }
}
