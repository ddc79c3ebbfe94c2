using PrireFen.Dominio;
using Microsoft.EntityFrameworkCore;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Trava as linhas com FOR UPDATE e devolve os campos frescos do banco numa instância só: a que o
/// contexto já rastreia, ou a lida do banco, anexada ao contexto.
/// </summary>
internal static class OrdemTravas
{
    /// <summary>
    /// Trava os pedidos em ordem de id, na mesma chamada: dois caminhos que precisam de mais de
    /// uma travam do menor para o maior, e ninguem segura um id enquanto espera outro.
    /// </summary>
    internal static List<Pedido> Pedidos(AppDbContext db, IEnumerable<int> ids)
    {
        // Duplicates are removed and the ids sorted. An empty list sends no query and returns
        // empty.
        var distintos = Ordenar(ids);
        // ORDER BY in the same statement takes the locks in id order.
        return distintos.Length == 0 ? [] : Frescos(db, db.Pedidos.FromSqlInterpolated(
            $"SELECT * FROM pedidos WHERE id = ANY({distintos}) ORDER BY id FOR UPDATE"));
    }

    /// <summary>Trava as mesas em ordem de id, na mesma chamada.</summary>
    internal static List<Mesa> Mesas(AppDbContext db, IEnumerable<int> ids)
    {
        var distintos = Ordenar(ids);
        return distintos.Length == 0 ? [] : Frescos(db, db.Mesas.FromSqlInterpolated(
            $"SELECT * FROM mesas WHERE id = ANY({distintos}) ORDER BY id FOR UPDATE"));
    }

    /// <summary>Trava os abastecimentos em ordem de id, na mesma chamada.</summary>
    internal static List<Abastecimento> Abastecimentos(AppDbContext db, IEnumerable<int> ids)
    {
        var distintos = Ordenar(ids);
        return distintos.Length == 0 ? [] : Frescos(db, db.Abastecimentos.FromSqlInterpolated(
            $"SELECT * FROM abastecimentos WHERE id = ANY({distintos}) ORDER BY id FOR UPDATE"));
    }

    /// <summary>Trava o cliente.</summary>
    internal static Cliente? Cliente(AppDbContext db, int id) => Frescos(db, db.Clientes.FromSqlInterpolated(
        $"SELECT * FROM clientes WHERE id = {id} FOR UPDATE")).SingleOrDefault();

    /// <summary>Trava os titulos em ordem de id, na mesma chamada.</summary>
    internal static List<Titulo> Titulos(AppDbContext db, IEnumerable<int> ids)
    {
        var distintos = Ordenar(ids);
        return distintos.Length == 0 ? [] : Frescos(db, db.Titulos.FromSqlInterpolated(
            $"SELECT * FROM titulos WHERE id = ANY({distintos}) ORDER BY id FOR UPDATE"));
    }

    /// <summary>Trava os vales em ordem de id, na mesma chamada.</summary>
    internal static List<ValeTroca> Vales(AppDbContext db, IEnumerable<int> ids)
    {
        var distintos = Ordenar(ids);
        return distintos.Length == 0 ? [] : Frescos(db, db.ValesTroca.FromSqlInterpolated(
            $"SELECT * FROM vales_troca WHERE id = ANY({distintos}) ORDER BY id FOR UPDATE"));
    }

    /// <summary>Trava os adiantamentos em ordem de id, na mesma chamada.</summary>
    internal static List<Adiantamento> Adiantamentos(AppDbContext db, IEnumerable<int> ids)
    {
        var distintos = Ordenar(ids);
        return distintos.Length == 0 ? [] : Frescos(db, db.Adiantamentos.FromSqlInterpolated(
            $"SELECT * FROM adiantamentos WHERE id = ANY({distintos}) ORDER BY id FOR UPDATE"));
    }

    /// <summary>Ids distintos e em ordem crescente.</summary>
    private static int[] Ordenar(IEnumerable<int> ids) => [.. ids.Distinct().OrderBy(i => i)];

    /// <summary>
    /// Lê as linhas sem rastreio. A que o contexto ainda não rastreia é anexada; a que ele já
    /// rastreia sem alteração recebe os valores do banco, e a instância rastreada volta no lugar.
    /// </summary>
    internal static List<T> Frescos<T>(AppDbContext db, IQueryable<T> travar) where T : Entidade
    {
        // Read without tracking so the query does not clash with an instance the context already
        // tracks.
        var doBanco = travar.AsNoTracking().ToList();
        if (doBanco.Count == 0) return doBanco;
        // Id > 0 leaves out added entities that have no database key yet.
        var rastreadas = db.ChangeTracker.Entries<T>()
            .Where(e => e.State != EntityState.Detached && e.Entity.Id > 0)
            .ToDictionary(e => e.Entity.Id);
        for (var i = 0; i < doBanco.Count; i++)
        {
            if (!rastreadas.TryGetValue(doBanco[i].Id, out var anterior))
            {
                db.Attach(doBanco[i]);
            }
            else
            {
                // An entity with pending changes, or one that is added or deleted, keeps its
                // values. Only the instance is swapped.
                if (anterior.State == EntityState.Unchanged)
                {
                    // Sem alteração pendente, a instância rastreada passa a ter os valores do banco.
                    anterior.OriginalValues.SetValues(doBanco[i]);
                    anterior.CurrentValues.SetValues(doBanco[i]);
                    // Setting current values can flag properties as modified; resetting the state
                    // clears those flags.
                    anterior.State = EntityState.Unchanged;
                }
                // The tracked instance is returned so each id maps to one object in the context.
                doBanco[i] = anterior.Entity;
            }
        }
        return doBanco;
    }
}
