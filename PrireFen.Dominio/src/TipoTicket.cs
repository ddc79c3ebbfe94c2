namespace PrireFen.Dominio;

// Tipo do ticket de preparo.
public enum TipoTicket
{
}
