namespace PrireFen.Dominio;

// Situação do título pelo que já foi pago.
public enum StatusTitulo
{
    EmAberto,   // nada pago ainda
    Parcial,
    Quitado,
    Cancelado
}
