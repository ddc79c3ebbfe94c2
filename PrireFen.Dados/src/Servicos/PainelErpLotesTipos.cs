using System;
using System.Collections.Generic;

namespace PrireFen.Dados.Servicos
{
    /// <summary>
    /// Um lote prestes a vencer ou já vencido, agregado com o produto dono.
    /// Agnostico de framework: sem ORM, sem DataTable, sem controle.
    /// </summary>
    public record PainelErpLote(int Id, int ProdutoId, string Produto, string Unidade,
        string Numero, DateOnly Validade, decimal Quantidade, decimal ValorCusto);

    /// <summary>
    /// Resumo de vencimento + lista de lotes. VencendoQtd e VencidosQtd vem segmentados;
    /// TotalQtd e a soma dos dois.
    /// </summary>
    public record PainelErpLotes(int VencendoQtd, int VencidosQtd, decimal ValorCusto,
        List<PainelErpLote> Lotes)
    {
        /// <summary>
        /// Computed on each access rather than stored, so it always matches the two segmented
        /// counts; for example, 3 expiring and 2 expired give 5.
        /// </summary>
        public int TotalQtd => VencendoQtd + VencidosQtd;
    }
}
