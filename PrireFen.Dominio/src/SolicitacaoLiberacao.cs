namespace PrireFen.Dominio;

// Pedido de autorização à distância: o supervisor aprova de outro lugar.
public class SolicitacaoLiberacao : Entidade
{
    public string Permissao { get; set; } = "";       // chave da permissão pedida
    public string Terminal { get; set; } = "";
    public string? Detalhes { get; set; }
    public string HashDados { get; set; } = "";       // a aprovação só vale para a mesma operação
    public string? TokenHash { get; set; }
    public int Status { get; set; }
    public DateTime ExpiraEm { get; set; }
}
