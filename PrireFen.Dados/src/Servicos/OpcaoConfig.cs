namespace PrireFen.Dados.Servicos;

/// <summary>
/// Descrição de UMA opção do catálogo: TUDO o que a tela precisa para desenhar o controle e o
/// banco para aceitar/recusar — a chave, o rótulo, o tipo e (quando é <c>Lista</c>) as escolhas.
/// </summary>
public sealed record OpcaoConfig(
    string Chave,
    string Titulo,
    string? Ajuda,
    TipoOpcao Tipo,
    string? Padrao,
    string Grupo)
{
    /// <summary>
    /// Padrão quando a opção depende de QUAL é o banco em uso (e portanto não tem valor único),
    /// chaveado pelo subtipo do banco.
    /// </summary>
    public IReadOnlyDictionary<string, string> PadraoPorSubtipo { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Null unless set in the initializer. Unlike PadraoPorSubtipo and Escolhas, which default to
    /// empty collections, this has no non-null default, so readers must check it for null.
    /// </summary>
    public string? Modulo { get; init; }

    /// <summary>Opção avançada.</summary>
    public bool Avancada { get; init; }

    /// <summary>Escolhas da lista fechada, na ordem em que aparecem. VAZIO para os demais tipos.</summary>
    public string[] Escolhas { get; init; } = [];
}
