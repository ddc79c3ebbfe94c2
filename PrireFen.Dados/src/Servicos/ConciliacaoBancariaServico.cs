namespace PrireFen.Dados.Servicos;

/// <summary>Um lançamento do OFX cruzado com o que já existe na conta.</summary>
public class ItemConciliacao
{
    /// <summary>
    /// required: an item cannot be created without its OFX transaction.
    /// </summary>
    public required TransacaoOfx Transacao { get; init; }
    /// <summary>
    /// Left unset, this holds the enum's zero value.
    /// </summary>
    public SituacaoConciliacao Situacao { get; init; }

    // Já conciliado: o movimento que recebeu este FITID.
    public int? MovimentoId { get; init; }
    public DateOnly? MovimentoData { get; init; }
    public string? MovimentoDescricao { get; init; }

    // Plano de contas sugerido.
    public int? PlanoSugeridoId { get; init; }
}

/// <summary>Uma confirmação enviada pelo usuário: criar lançamento (saída/entrada) ou apenas vincular.</summary>
public record ConfirmacaoOfx(TransacaoOfx Transacao, int? MovimentoId, int? PlanoContaId);

public record ResultadoConciliacao(int Conciliados, int Criados, int Ignorados);
