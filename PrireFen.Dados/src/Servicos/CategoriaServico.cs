/*
 * Keeps the item categories: lists them, creates or renames one under a name unique regardless of
 * case, and deletes one. Each call opens its own context with Banco.Criar and records an audit
 * entry in that context before SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Cadastro das categorias dos itens.</summary>
public class CategoriaServico
{
    public List<Categoria> Listar(bool incluirInativas = false)
    {
        using var db = Banco.Criar();
        // Inactive categories are left out unless incluirInativas is true, and the list is sorted
        // by name.
        return db.Categorias.AsNoTracking().Where(c => incluirInativas || c.Ativo).OrderBy(c => c.Nome).ToList();
    }

    /// <summary>
    /// An id of 0 creates a new category. Any other id renames that category and fails if it does
    /// not exist.
    /// </summary>
    public Categoria Salvar(int id, string nome, int? usuarioId = null)
    {
        nome = (nome ?? "").Trim();
        if (nome.Length == 0)
            throw new RegraNegocioException("Informe o nome da categoria.");
        using var db = Banco.Criar();
        // The c.Id != id test lets a rename keep its own name, for example changing "bebidas" to
        // "Bebidas".
        if (db.Categorias.Any(c => c.Nome.ToLower() == nome.ToLower() && c.Id != id))
            throw new RegraNegocioException($"Já existe a categoria \"{nome}\".");
        Categoria c = id != 0 ? db.Categorias.Find(id) ?? throw new RegraNegocioException("Categoria não encontrada.") : new Categoria();
        string? antes = id != 0 ? c.Nome : null;
        c.Nome = nome;
        if (id == 0)
            db.Categorias.Add(c);
        // A new category logs its name, and an edit logs the old and new names.
        Auditoria.Registrar(db, usuarioId, id == 0 ? "Categoria criada" : "Categoria alterada", id == 0 ? nome : Auditoria.Mudancas((nameof(Categoria.Nome), antes, nome)), origem: "Desktop");
        db.SaveChanges();
        return c;
    }

    public void Excluir(int id, int? usuarioId = null)
    {
        using var db = Banco.Criar();
        Categoria c = db.Categorias.Find(id) ?? throw new RegraNegocioException("Categoria não encontrada.");
        // Os produtos dela ficam sem categoria: carregados, o EF anula a chave ao remover.
        db.Produtos.Where(p => p.CategoriaId == id).Load();
        db.Categorias.Remove(c);
        Auditoria.Registrar(db, usuarioId, "Categoria excluída", c.Nome, origem: "Desktop");
        db.SaveChanges();
    }
}
