using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Total e quantidade de pagamentos de uma forma de pagamento.</summary>
public sealed record FormaTotal(FormaPagamento Forma, decimal Total, int Qtd);
