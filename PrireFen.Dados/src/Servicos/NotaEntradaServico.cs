/*
 * Every stock entry operation, including XML import, throws the unavailable-resource error; the
 * XML stream is never read.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;
namespace PrireFen.Dados.Servicos;

public class NotaEntradaServico
{
    public NotaEntrada ImportarXml(Stream xml, int usuarioId) => throw RecursoIndisponivel.Erro("Entrada por XML");
    public NotaEntrada NovaManual(int? fornecedorId, int usuarioId) => throw RecursoIndisponivel.Erro("Nota de entrada");
    public NotaEntrada Finalizar(int notaId, int usuarioId, int? autorizadoPorId)
        => throw RecursoIndisponivel.Erro("Nota de entrada");
    public void Cancelar(int notaId, string motivo, int usuarioId, int? autorizadoPorId)
        => throw RecursoIndisponivel.Erro("Nota de entrada");
}
