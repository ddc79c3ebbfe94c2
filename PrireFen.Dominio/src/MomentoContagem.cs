namespace PrireFen.Dominio;

// Momento da contagem do caixa.
public enum MomentoContagem { }
