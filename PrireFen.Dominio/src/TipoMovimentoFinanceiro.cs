namespace PrireFen.Dominio;

// Sentido do movimento na conta financeira.
public enum TipoMovimentoFinanceiro { Entrada, Saida }
