namespace PrireFen.Dominio;

// Situação do ticket de preparo.
public enum StatusTicket
{
    Pendente,
    Preparando,
}
