using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;
using static PrireFen.Dados.Relatorios.BuilderRelatorio;
namespace PrireFen.Dados.Relatorios;
// Formato: a declaração completa está em Relatorio.cs.
/// <summary>
/// Each report exposes its key, name, group, module and permission. Gerar receives the filter and a
/// row limit from the caller.
/// </summary>
public interface IRelatorio
{
    string Chave { get; }
    string Nome { get; }
    string Grupo { get; }
    string Modulo { get; }
    string Permissao { get; }
    bool Essencial { get; }
    Relatorio Gerar(FiltroRelatorio f, int limiteLinhas);
}
public enum TipoRelatorio
{
    Vendas,
    ProdutosVendidos,
    Caixas,
    PosicaoEstoque,
    Movimentacoes,
    HistoricoPrecos,
    Auditoria,
    ListaCompras,
    Fiado,
    VendasPorDia
}
