/*
 * Records that carry stock-loss entries and inventory-count summaries, deriving display values
 * from their stored fields. PerdaInfo computes a rounded loss value and gets its reason text from
 * ControleEstoqueServico.NomeMotivo; InventarioResumo turns counts and totals into pending items,
 * progress, net value and status text.
 */
using Microsoft.EntityFrameworkCore;
using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>
/// Valor rounds to two places with the default to-even rule, so 3 × 1.255 = 3.765 becomes 3.76.
/// </summary>
public record PerdaInfo(
    int Id, DateTime Data, int ProdutoId, string Codigo, string Produto, string Unidade,
    MotivoMovimento Motivo, decimal Quantidade, decimal CustoUnitario, string? Lote,
    string? Usuario, string? Origem, string? Observacao)
{
    /// <summary>Valor total da perda = quantidade × custo unitário.</summary>
    public decimal Valor => Math.Round(Quantidade * CustoUnitario, 2);

    /// <summary>Motivo da perda em texto.</summary>
    public string MotivoTexto => ControleEstoqueServico.NomeMotivo(Motivo);
}

public record PerdaAgrupada(string Nome, int Registros, decimal Quantidade, decimal Valor);

/// <summary>Resumo de uma contagem de inventário, com totais de sobras e faltas em valor.</summary>
public record InventarioResumo(
    int Id, string Descricao, StatusInventario Status, int? CategoriaId, string? Categoria,
    DateTime CriadoEm, DateTime? FinalizadoEm, string? Usuario, string? Observacao,
    int Total, int Contados, int Divergentes, decimal ValorSobras, decimal ValorFaltas)
{
    public int Pendentes => Total - Contados;
    /// <summary>
    /// Total zero yields 0 instead of dividing by zero; 37 of 40 gives 92.5.
    /// </summary>
    public double Progresso => Total == 0 ? 0 : Math.Round(Contados * 100.0 / Total, 1);
    /// <summary>
    /// Negative when shortages outweigh surpluses.
    /// </summary>
    public decimal ValorLiquido => ValorSobras - ValorFaltas;
    public bool Aberto => Status == StatusInventario.EmContagem;
    public string Escopo => Categoria != null ? "Categoria: " + Categoria : "Geral";
    /// <summary>
    /// Any status besides the two named falls into "Cancelado".
    /// </summary>
    public string StatusTexto => Status switch
    {
        StatusInventario.EmContagem => "Em contagem",
        StatusInventario.Finalizado => "Finalizado",
        _ => "Cancelado"
    };
    /// <summary>
    /// The "0.#" format prints 92.5 as is and 100.0 as 100.
    /// </summary>
    public string ProgressoTexto => $"{Contados:N0} de {Total:N0} contados ({Progresso:0.#}%)";
}
