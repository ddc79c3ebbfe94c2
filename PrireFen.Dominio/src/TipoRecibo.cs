namespace PrireFen.Dominio;

// Tipo do recibo de caixa.
public enum TipoRecibo
{
}
