namespace PrireFen.Dominio;

// Natureza da conta do plano de contas.
public enum NaturezaConta { Receita, Despesa }
