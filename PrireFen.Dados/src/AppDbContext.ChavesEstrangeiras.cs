using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace PrireFen.Dados;

public partial class AppDbContext : DbContext
{
    /// <summary>
    /// Declara, no `OnModelCreating`, a relação FK↔navegação com `ON DELETE RESTRICT`.
    /// Idempotente: só cria se não há FK sobre `prop`; o principal é inferido pelo apelido/sufixo, e a propriedade de navegação
    /// só é usada quando seu tipo coincide com o principal.
    /// </summary>
    private static void CriarFk(ModelBuilder m, Type dep, string prop, Type? principal = null)
    {
        var b = m.Entity(dep);
        var c = b.Metadata;
        var p = c.FindProperty(prop) ?? throw new InvalidOperationException($"{dep.Name}.{prop} não mapeada.");
        // Only a single-column FK on this exact property counts, so repeated calls add nothing.
        if (c.GetForeignKeys().Any(f => f.Properties.Count == 1 && ReferenceEquals(f.Properties[0], p))) return;
        if (principal is null)
        {
            // The alias table wins; otherwise "...PorId" means Usuario, else the last two
            // characters are dropped and the type is sought in Produto's namespace, e.g.
            // "ClienteId" → Cliente.
            if (!ApelidosFk.TryGetValue(prop, out principal)) principal = prop.EndsWith("PorId", StringComparison.Ordinal) ? typeof(Usuario) : typeof(Produto).Assembly.GetType($"{typeof(Produto).Namespace}.{prop[..^2]}") ?? throw new InvalidOperationException($"{dep.Name}.{prop}: entidade não encontrada.");
        }
        // The navigation must match the principal's type, e.g. "ClienteId" → Cliente; otherwise
        // the relation has none.
        var p2 = dep.GetProperty(prop[..^2], BindingFlags.Public | BindingFlags.Instance);
        var nav = p2 is not null && p2.PropertyType == principal ? p2.Name : null;
        (nav is null ? b.HasOne(principal) : b.HasOne(principal, nav)).WithMany().HasForeignKey(prop).OnDelete(DeleteBehavior.Restrict);
    }
}
