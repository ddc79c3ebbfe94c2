namespace PrireFen.Dominio;

// Tipo do movimento de vasilhame/casco.
public enum TipoVasilhame { }
