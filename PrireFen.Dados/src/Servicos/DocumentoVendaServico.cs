/*
 * Quotes and consignment documents are unavailable: every operation throws, except reversing a
 * sale that has no document link.
 */
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

public class DocumentoVendaServico
{
    const string Nome = "Orçamentos e condicionais";

    public DocumentoVenda Salvar(DocumentoNovo d) => throw RecursoIndisponivel.Erro(Nome);
    public DocumentoVenda Travar(int id, string terminal, int usuarioId) => throw RecursoIndisponivel.Erro(Nome);
    public void Destravar(int id, string terminal) => throw RecursoIndisponivel.Erro(Nome);
    public List<DocumentoVenda> Abertos(TipoDocumento tipo, string busca, int dias = 7)
        => throw RecursoIndisponivel.Erro(Nome);

    internal static void RegistrarVenda(AppDbContext db, DocumentoVenda travado, Venda v)
        => throw RecursoIndisponivel.Erro("Cobrança de orçamento ou condicional");
    /// <summary>
    /// Does nothing for sales without a DocumentoId, so ordinary sales can still be reversed.
    /// </summary>
    internal static void EstornarVenda(AppDbContext db, Venda v)
    { if (v.DocumentoId != null) throw RecursoIndisponivel.Erro("Estorno de orçamento ou condicional"); }
}
