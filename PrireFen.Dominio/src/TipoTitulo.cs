namespace PrireFen.Dominio;

// Conta a pagar ou conta a receber.
public enum TipoTitulo { Pagar, Receber }
