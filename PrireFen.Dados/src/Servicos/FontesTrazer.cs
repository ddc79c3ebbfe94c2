/*
 * Gathers six search sources into one shared list, each giving a key, a label and an optional
 * module name. As written, every source answers a text search with an empty list and a lookup by
 * code with null, whatever the context, text, limit or code passed in.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public static class FontesTrazer
{
    /// <summary>
    /// Built once, on first use of the class, and shared by every caller. The entries keep the
    /// order written here.
    /// </summary>
    public static IReadOnlyList<IFonteTrazer> Todas { get; } =
    [
        new FonteComanda(), new FonteDocumento(), new FonteOs(), new FonteAgenda(), new FonteCarne(),
        new FonteAbastecimento()
    ];
}

// Comanda e pedido de venda.
public sealed class FonteComanda : IFonteTrazer
{
    public string Chave => "comanda";
    public string Rotulo => "Comandas e pedidos";
    /// <summary>
    /// Only this source and FonteAbastecimento name a module; the other four return null.
    /// </summary>
    public string? Modulo => "pedidos";

    public IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite)
    {
        // Ignores the context, the text and the limit, so this source never adds search results.
        return [];
    }

    public ItemTrazer? PorCodigo(AppDbContext db, CodigoInterno codigo)
    {
        // Returns null for any code, so a lookup by code finds nothing through this source.
        return null;
    }
}

// Orçamento e venda condicional.
public sealed class FonteDocumento : IFonteTrazer
{
    public string Chave => "documento";
    public string Rotulo => "Orçamentos e condicionais";
    public string? Modulo => null;

    public IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite)
    {
        return [];
    }

    public ItemTrazer? PorCodigo(AppDbContext db, CodigoInterno codigo)
    {
        return null;
    }
}

// Ordem de serviço.
public sealed class FonteOs : IFonteTrazer
{
    public string Chave => "os";
    public string Rotulo => "Ordens de serviço";
    public string? Modulo => null;

    public IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite)
    {
        return [];
    }

    public ItemTrazer? PorCodigo(AppDbContext db, CodigoInterno codigo)
    {
        return null;
    }
}

// Agenda.
public sealed class FonteAgenda : IFonteTrazer
{
    public string Chave => "agenda";
    public string Rotulo => "Agenda";
    public string? Modulo => null;

    public IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite)
    {
        return [];
    }

    public ItemTrazer? PorCodigo(AppDbContext db, CodigoInterno codigo)
    {
        return null;
    }
}

// Carnê.
public sealed class FonteCarne : IFonteTrazer
{
    public string Chave => "carne";
    public string Rotulo => "Carnês";
    public string? Modulo => null;

    public IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite)
    {
        return [];
    }

    public ItemTrazer? PorCodigo(AppDbContext db, CodigoInterno codigo)
    {
        return null;
    }
}

// Abastecimento.
public sealed class FonteAbastecimento : IFonteTrazer
{
    public string Chave => "abastecimento";
    public string Rotulo => "Abastecimentos";
    /// <summary>
    /// Names the "posto" module, unlike the sources above it except FonteComanda.
    /// </summary>
    public string? Modulo => "posto";

    public IReadOnlyList<ItemTrazer> Buscar(AppDbContext db, string texto, int limite)
    {
        return [];
    }

    public ItemTrazer? PorCodigo(AppDbContext db, CodigoInterno codigo)
    {
        return null;
    }
}
