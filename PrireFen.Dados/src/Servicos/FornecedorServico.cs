/*
 * Lists, saves and deletes suppliers, each call opening its own context from Banco.Criar and
 * disposing it on return. Salvar and Excluir add an audit entry to the same context before
 * SaveChanges, so the change and its audit record are written in one save.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class FornecedorServico
{
    /// <summary>
    /// Inactive suppliers are left out unless incluirInativos is true; results are ordered by name
    /// and not tracked.
    /// </summary>
    public List<Fornecedor> Listar(bool incluirInativos = false)
    {
        using var db = Banco.Criar();
        return db.Fornecedores.AsNoTracking()
            .Where(f => incluirInativos || f.Ativo)
            .OrderBy(f => f.Nome).ToList();
    }

    /// <summary>
    /// An Id of 0 creates a new supplier; any other Id must already exist, and its fields are
    /// overwritten from dados.
    /// </summary>
    public Fornecedor Salvar(Fornecedor dados, int? usuarioId)
    {
        // Validation runs before any context is opened, so a blank name never touches the
        // database.
        if (string.IsNullOrWhiteSpace(dados.Nome)) throw new RegraNegocioException("Informe o nome do fornecedor.");
        using var db = Banco.Criar();
        Fornecedor f = dados.Id == 0
            ? new Fornecedor()
            : db.Fornecedores.Find(dados.Id) ?? throw new RegraNegocioException("Fornecedor não encontrado.");
        f.Nome = dados.Nome.Trim();
        f.Documento = Limpo(dados.Documento);
        f.Telefone = Limpo(dados.Telefone);
        f.Contato = Limpo(dados.Contato);
        f.Ativo = dados.Ativo;
        if (dados.Id == 0) db.Fornecedores.Add(f);

        Auditoria.Registrar(db, usuarioId, dados.Id == 0 ? "Fornecedor criado" : "Fornecedor alterado", f.Nome, "Desktop");
        db.SaveChanges();
        return f;
    }

    public void Excluir(int id, int? usuarioId)
    {
        using var db = Banco.Criar();
        var f = db.Fornecedores.Find(id) ?? throw new RegraNegocioException("Fornecedor não encontrado.");
        // A supplier referenced by any stock movement is only marked inactive so those movements
        // keep their link; otherwise the row is removed.
        if (db.MovimentosEstoque.Any(m => m.FornecedorId == id)) f.Ativo = false; // preserva histórico
        else db.Fornecedores.Remove(f);
        Auditoria.Registrar(db, usuarioId, "Fornecedor excluído", f.Nome, "Desktop");
        db.SaveChanges();
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed, so "  123 " is
    /// stored as "123".
    /// </summary>
    internal static string? Limpo(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
