/*
 * Reads and writes tank measurements, lists active clients and builds dispensing summaries; each
 * public method opens its own context through Banco.Criar and disposes it on return. Measurement
 * writes run inside one transaction: they validate input, refuse dates whose LMC page
 * TravarPaginaFechada reports as closed, add an Auditoria entry and commit only after SaveChanges
 * succeeds. Montar turns a query of Abastecimento rows into AbastecimentoInfo records and resolves
 * attendant and client names with at most two extra lookups.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class PostoServico
{
    private static List<AbastecimentoInfo> Montar(AppDbContext db, IQueryable<Abastecimento> q)
    {
        // One query brings each fueling row with its nozzle, pump, tank and product data, so later
        // steps work in memory.
        var linhas = q.Select(a => new { a, Bico = a.Bico.Numero, a.Bico.Bomba, Tanque = a.Bico.Tanque.Numero, Prod = a.Bico.Tanque.ProdutoId, Combustivel = a.Bico.Tanque.Produto.Nome }).ToList();
        var usuarios = linhas.Where(x => x.a.FrentistaId.HasValue).Select(x => x.a.FrentistaId!.Value).Distinct().ToList();
        var clientes = linhas.Where(x => x.a.ClienteId.HasValue).Select(x => x.a.ClienteId!.Value).Distinct().ToList();
        // The lookup is skipped when no row has an attendant, avoiding a query with an empty id
        // list.
        var nomesU = usuarios.Count == 0 ? new Dictionary<int, string>() : db.Usuarios.AsNoTracking().Where(u => usuarios.Contains(u.Id)).ToDictionary(u => u.Id, u => u.Nome);
        var nomesC = clientes.Count == 0 ? new Dictionary<int, string>() : db.Clientes.AsNoTracking().Where(c => clientes.Contains(c.Id)).ToDictionary(c => c.Id, c => c.Nome);
        // A missing attendant or client id, or an id absent from the lookup, yields a null name
        // rather than an error.
        return linhas.Select(x => new AbastecimentoInfo(x.a.Id, x.a.CriadoEm, x.a.BicoId, x.Bico, x.Bomba, x.Tanque, x.Prod, x.Combustivel, x.a.Litros, x.a.PrecoLitro, x.a.Total, x.a.EncerranteInicial, x.a.EncerranteFinal, x.a.Status, x.a.FrentistaId, x.a.FrentistaId is int fid && nomesU.TryGetValue(fid, out var fn) ? fn : null, x.a.Placa, x.a.Km, x.a.ClienteId, x.a.ClienteId is int cid && nomesC.TryGetValue(cid, out var cn) ? cn : null, x.a.VendaId, x.a.Origem)).ToList();
    }

    public List<Cliente> ClientesAtivos()
    {
        using var db = Banco.Criar();
        // The list is capped at 2000 clients after ordering by name.
        return [.. db.Clientes.AsNoTracking().Where(c => c.Ativo).OrderBy(c => c.Nome).Take(2000)];
    }

    //------------- MEDIÇÃO DE TANQUE --------------

    public MedicaoTanque RegistrarMedicao(int tanqueId, DateOnly data, MomentoMedicao momento, decimal volume, string? observacao, int usuarioId, string origem = "Desktop")
    {
        if (!Enum.IsDefined(momento)) throw new RegraNegocioException("Escolha o momento da medição.");
        if (volume < 0) throw new RegraNegocioException("O volume medido não pode ser negativo.");
        if (data > DateOnly.FromDateTime(DateTime.Today)) throw new RegraNegocioException("Não é possível registrar medição em data futura.");

        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();

        // FOR UPDATE locks the tank row until commit, so concurrent measurements on the same tank
        // wait in turn.
        var t = db.Tanques.FromSqlInterpolated($"SELECT * FROM tanques WHERE id = {tanqueId} FOR UPDATE").SingleOrDefault() ?? throw new RegraNegocioException("Escolha o tanque.");
        // The capacity check uses the unrounded volume, while the stored value is rounded to three
        // decimals, e.g. 1234.56789 becomes 1234.568.
        if (volume > t.Capacidade) throw new RegraNegocioException($"O volume ({volume.ToString("N3", PtBr)}) é maior que a capacidade do tanque {t.Numero} ({t.Capacidade.ToString("N0", PtBr)}).");
        if (TravarPaginaFechada(db, t.ProdutoId, data)) throw new RegraNegocioException($"A página do LMC de {data:dd/MM/yyyy} deste combustível está fechada. Um administrador precisa reabri-la.");
        string? obs = string.IsNullOrWhiteSpace(observacao) ? null : observacao.Trim();
        if (obs is { Length: > 300 }) obs = obs[..300];

        // Abertura and Fechamento are unique per tank and day, so a second entry overwrites the
        // first; Avulsa always inserts a new row.
        var existente = momento == MomentoMedicao.Avulsa ? null : db.MedicoesTanque.FirstOrDefault(x => x.TanqueId == tanqueId && x.Data == data && x.Momento == momento);
        var momTxt = MomentoTexto(momento).ToLowerInvariant();
        if (existente is null)
        {
            existente = new MedicaoTanque { TanqueId = tanqueId, Data = data, Momento = momento, Volume = Math.Round(volume, 3), UsuarioId = usuarioId, Observacao = obs };
            db.MedicoesTanque.Add(existente);
            Auditoria.Registrar(db, usuarioId, "Medição de tanque", $"Tanque {t.Numero} · {data:dd/MM/yyyy} · {momTxt} · {existente.Volume.ToString("N3", PtBr)}", origem);
        }
        else
        {
            // The audit is written before the assignment so it can show the old volume next to the
            // new one.
            Auditoria.Registrar(db, usuarioId, "Medição de tanque alterada", $"Tanque {t.Numero} · {data:dd/MM/yyyy} · {momTxt} · {existente.Volume.ToString("N3", PtBr)} → {Math.Round(volume, 3).ToString("N3", PtBr)}", origem);
            existente.Volume = Math.Round(volume, 3); existente.UsuarioId = usuarioId; existente.Observacao = obs;
        }

        db.SaveChanges(); tx.Commit();
        return existente;
    }

    public void ExcluirMedicao(int medicaoId, int usuarioId)
    {
        using var db = Banco.Criar();
        using var tx = db.Database.BeginTransaction();
        var m = db.MedicoesTanque.Include(x => x.Tanque).FirstOrDefault(x => x.Id == medicaoId) ?? throw new RegraNegocioException("Medição não encontrada.");
        // Deleting is blocked for the same closed-page rule as registering.
        if (TravarPaginaFechada(db, m.Tanque.ProdutoId, m.Data)) throw new RegraNegocioException($"A página do LMC de {m.Data:dd/MM/yyyy} está fechada. Um administrador precisa reabri-la.");
        db.MedicoesTanque.Remove(m);
        Auditoria.Registrar(db, usuarioId, "Medição de tanque excluída", $"Tanque {m.Tanque.Numero} · {m.Data:dd/MM/yyyy} · {MomentoTexto(m.Momento).ToLowerInvariant()} · {m.Volume.ToString("N3", PtBr)}", "Desktop");
        db.SaveChanges(); tx.Commit();
    }

    public List<MedicaoTanque> ListarMedicoes(DateOnly de, DateOnly ate)
    {
        using var db = Banco.Criar();
        // Both bounds are inclusive; newest dates come first, then tank number, moment and id.
        return [.. db.MedicoesTanque.AsNoTracking().Include(m => m.Tanque).ThenInclude(t => t.Produto).Where(m => m.Data >= de && m.Data <= ate).OrderByDescending(m => m.Data).ThenBy(m => m.Tanque.Numero).ThenBy(m => m.Momento).ThenBy(m => m.Id)];
    }

    /// <summary>
    /// Any value other than Abertura or Fechamento is shown as "Avulsa".
    /// </summary>
    public static string MomentoTexto(MomentoMedicao m) => m == MomentoMedicao.Abertura ? "Abertura" : m == MomentoMedicao.Fechamento ? "Fechamento" : "Avulsa";

    public List<NivelTanque> Niveis() { using var db = Banco.Criar(); return Niveis(db); }
}
