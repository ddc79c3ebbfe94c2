namespace PrireFen.Desktop.Assistente;

/// <summary>
/// O que uma pergunta ao assistente devolveu: o texto (resposta ou mensagem de erro), se deu certo, se foi
/// cancelada, quantas rodadas de consulta aos dados houve, o custo estimado em reais e os tokens usados.
/// </summary>
public sealed record ResultadoPergunta(
    string Texto,
    bool Sucesso,
    bool Cancelada,
    int Consultas,
    decimal CustoReais,
    long TokensEntrada,
    long TokensSaida,
    string Modelo);
