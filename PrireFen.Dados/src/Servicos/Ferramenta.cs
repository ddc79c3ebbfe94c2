namespace PrireFen.Dados.Servicos;

/// <summary>
/// Uma ferramenta que o assistente pode usar para consultar os dados do sistema.
/// Descreve o que faz: nome, descrição e o "schema" dos parâmetros, no formato JSON Schema.
/// </summary>
public record FerramentaAssistente(
    string Nome,
    string Descricao,
    /// <summary>Frase curta mostrada na tela enquanto o assistente usa a ferramenta (ex.: "🔎 Consultando vendas").</summary>
    string Progresso,
    /// <summary>Propriedades do parâmetro (nome → validação JSON Schema), ex.: { "mes": { "type": "string" } }.</summary>
    IReadOnlyDictionary<string, object> Propriedades,
    /// <summary>Lista dos nomes de parâmetro que o assistente deve sempre preencher.</summary>
    string[] Obrigatorios,
    /// <summary>
    /// <see langword="true"/> quando o resultado desta ferramenta expõe números de custo
    /// (faturamento/lucro) que nem todo usuário pode ver.
    /// </summary>
    bool ExigeCustos = false)
{
    /// <summary>Assunto da ferramenta (Vendas, Produtos, Financeiro, Pedidos), que agrupa a lista.</summary>
    public string Assunto { get; init; } = "";
}

/// <summary>Contexto para a execução das ferramentas.</summary>
public record ContextoFerramenta(bool PodeVerCustos, DateOnly Hoje)
{
    /// <summary>
    /// Uses the machine's local date, the same time zone Janelas uses for its day boundaries. Two
    /// calls on either side of local midnight give different Hoje values.
    /// </summary>
    public static ContextoFerramenta Agora(bool podeVerCustos) =>
        new(podeVerCustos, DateOnly.FromDateTime(DateTime.Today));
}
