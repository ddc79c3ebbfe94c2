using System;

namespace PrireFen.Dados.Servicos;

/// <summary>Fotografia do uso da ferramenta para o painel e para a barreira de gasto.</summary>
public record SituacaoUso(
    decimal CustoMes,
    int PerguntasMes,
    int PerguntasHojeUsuario,
    decimal OrcamentoMensal,
    int LimiteDiarioUsuario)
{
    /// <summary>Motivo para não aceitar mais perguntas agora, ou nulo se pode perguntar.</summary>
    public string? MotivoBloqueio =>
        AssistenteUso.MotivoBloqueio(CustoMes, OrcamentoMensal, PerguntasHojeUsuario, LimiteDiarioUsuario);

    /// <summary>
    /// True only when there is no block reason; the reason is recomputed from the recorded fields
    /// on every read, so this snapshot never changes.
    /// </summary>
    public bool PodePerguntar => MotivoBloqueio is null;

    /// <summary>Quanto falta do orçamento deste mês (nunca negativo).</summary>
    public decimal SaldoOrcamento => Math.Max(0m, OrcamentoMensal - CustoMes);

    /// <summary>0 a 100, para a barra de progresso do painel.</summary>
    public double PercentualOrcamento => OrcamentoMensal > 0m
        ? (double)Math.Min(100m, CustoMes / OrcamentoMensal * 100m)
        : 100d;
}

/// <summary>Consumo de um utilizador, para o painel do administrador.</summary>
public record UsoPorUsuario(string Usuario, int Perguntas, decimal Custo);
