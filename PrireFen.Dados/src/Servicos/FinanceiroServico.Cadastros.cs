/*
 * Read-only queries for the financial screens. Each method opens its own context with Banco.Criar,
 * disposes it on return, and reads with AsNoTracking, so the returned objects are detached.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public partial class FinanceiroServico
{
    public List<BaixaLinha> ListarBaixas(int tituloId)
    {
        using var db = Banco.Criar();
        // Rows sort by date, then Id, so same-day entries keep a stable order. Reversed entries
        // stay in the list with their flag set. A missing account gives an empty name, and a
        // missing user gives null.
        return db.BaixasTitulo.AsNoTracking()
            .Where(b => b.TituloId == tituloId)
            .OrderBy(b => b.Data).ThenBy(b => b.Id)
            .Select(b => new BaixaLinha
            {
                Id = b.Id, Data = b.Data, Valor = b.Valor, Juros = b.Juros,
                Desconto = b.Desconto, Conta = b.ContaFinanceira != null ? b.ContaFinanceira.Nome : "",
                Forma = b.Forma, Usuario = db.Usuarios.Where(u => u.Id == b.UsuarioId).Select(u => u.Nome).FirstOrDefault(),
                Estornada = b.Estornada, EstornadaEm = b.EstornadaEm, Observacao = b.Observacao, CriadoEm = b.CriadoEm
            }).ToList();
    }

    public List<Fornecedor> ListarFornecedores()
    {
        using var db = Banco.Criar();
        return db.Fornecedores.AsNoTracking().Where(f => f.Ativo).OrderBy(f => f.Nome).ToList();
    }

    public List<Cliente> ListarClientes()
    {
        using var db = Banco.Criar();
        // The 5000 limit applies after sorting by name, so only the first 5000 clients in
        // alphabetical order come back.
        return db.Clientes.AsNoTracking().Where(c => c.Ativo).OrderBy(c => c.Nome).Take(5000).ToList();
    }

    public Fornecedor? ObterFornecedor(int id)
    {
        using var db = Banco.Criar();
        // Gives null when no id matches, and unlike the list it also returns inactive suppliers.
        return db.Fornecedores.AsNoTracking().FirstOrDefault(f => f.Id == id);
    }
    public Cliente? ObterCliente(int id)
    {
        using var db = Banco.Criar();
        return db.Clientes.AsNoTracking().FirstOrDefault(c => c.Id == id);
    }
}
