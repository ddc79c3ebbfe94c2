/*
 * Commission hooks that do nothing while commission data is inactive or empty, and throw the
 * unavailable-resource error once it exists.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;

public sealed class ComissaoServico : IComissaoVenda
{
    public void Gerar(AppDbContext db, Venda v)
    {
        // Throws if any rule is active or any active collaborator has a positive percentage.
        if (db.RegrasComissao.AsNoTracking().Any(r => r.Ativa)
            || db.Colaboradores.AsNoTracking().Any(c => c.Ativo && c.ComissaoPercentual > 0))
            throw RecursoIndisponivel.Erro("Comissão");
    }
    public void Estornar(AppDbContext db, Venda v, Devolucao d)
    {
        if (db.ComissaoLancamentos.AsNoTracking().Any(l => l.VendaId == v.Id)) throw RecursoIndisponivel.Erro("Estorno de comissão");
    }
    public void LiberarPorBaixa(AppDbContext db, BaixaTitulo b)
    {
        // Checks every unavailable entry, not just those tied to this payment.
        if (db.ComissaoLancamentos.AsNoTracking().Any(l => !l.Disponivel)) throw RecursoIndisponivel.Erro("Comissão por recebimento");
    }
}
