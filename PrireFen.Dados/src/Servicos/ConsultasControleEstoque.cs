namespace PrireFen.Dados.Servicos;

#region DTOs
/// <summary>Um lote na lista (com o que calcula na consulta).</summary>
public record LoteInfo(int Id, int ProdutoId, string Codigo, string Produto, string? Unidade, string Numero, DateOnly? Fabricacao, DateOnly? Validade, decimal Quantidade, decimal CustoUnitario, bool Ativo, DateTime CriadoEm)
{
    /// <summary>Valor do custo deste lote (quantidade × custo unitário).</summary>
    public decimal ValorCusto => Math.Round(Quantidade * CustoUnitario, 2);

    /// <summary>Dias que faltam para vencer (negativo = já venceu). Null sem validade.</summary>
    public int? DiasParaVencer => Validade is { } v ? v.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber : null;

    /// <summary>
    /// True only when the expiry date is already past: a batch with no expiry date gives null,
    /// which the pattern does not match, so it counts as not expired, and a batch expiring today (0
    /// days) is also not yet expired. The result follows the machine's local date on each read, so
    /// an expiry two days ago gives -2 and true.
    /// </summary>
    public bool Vencido => DiasParaVencer is < 0;

    /// <summary>Faixa de urgência: "sem" (sem validade), "vencido" (já passou), "critico" (até 7 dias),
    /// "atencao" (até 30) ou "ok". Não passa cor — quem decide o estilo é a página.</summary>
    public string Nivel => DiasParaVencer switch
    {
        null => "sem",
        < 0 => "vencido",
        <= 7 => "critico",
        <= 30 => "atencao",
        _ => "ok"
    };

    /// <summary>Texto da situação para mostrar ao lado do lote: "Vence em 3 dias",
    /// "Vence hoje", "Venceu ontem", "Vencido há X dias" ou "Sem validade".</summary>
    public string Situacao => DiasParaVencer switch
    {
        null => "Sem validade",
        < -1 => $"Vencido há {-DiasParaVencer} dias",
        -1 => "Venceu ontem",
        0 => "Vence hoje",
        1 => "Vence amanhã",
        _ => $"Vence em {DiasParaVencer} dias"
    };
}

/// <summary>Resumo do controle de estoque de um produto (para decidir se faz inventário).</summary>
public record ControleLoteProduto(int ProdutoId, bool ControlaLote, string? Unidade, decimal Estoque, decimal EmLotes, decimal SemLote);

/// <summary>Resumo da validade (os cartões do topo do Financeiro).</summary>
public record ResumoValidade(int Dias, int Vencidos, decimal ValorVencidos, int Vencendo, decimal ValorVencendo);

/// <summary>Resumo do controle de estoque (os cartões do topo da página).</summary>
public record ResumoControleEstoque(int LotesVencendo7d, int LotesVencidos, decimal PerdasMesValor, int InventariosAbertos);
#endregion
