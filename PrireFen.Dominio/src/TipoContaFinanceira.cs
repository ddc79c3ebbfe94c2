namespace PrireFen.Dominio;

// Onde o dinheiro fica guardado.
public enum TipoContaFinanceira { Caixa, ContaCorrente, Poupanca, Cartao, Cofre, Outra }
