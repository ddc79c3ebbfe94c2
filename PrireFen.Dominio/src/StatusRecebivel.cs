namespace PrireFen.Dominio;

// Situação do recebível de cartão.
public enum StatusRecebivel { Previsto }
