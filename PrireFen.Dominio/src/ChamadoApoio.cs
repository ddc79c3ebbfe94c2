namespace PrireFen.Dominio;

// Pedido de ajuda feito por um terminal.
public class ChamadoApoio : Entidade
{
    public string Terminal { get; set; } = "";
}
