namespace PrireFen.Dominio;

// De quanto em quanto tempo a recorrência gera o título.
public enum Periodicidade { }
