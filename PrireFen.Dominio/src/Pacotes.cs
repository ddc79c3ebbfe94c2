namespace PrireFen.Dominio;

// Serviço que compõe o produto pacote.
public class PacoteItem : Entidade
{
    public int PacoteId { get; set; }
    public int ServicoId { get; set; }
}

// Pacote comprado pelo cliente na venda.
public class PacoteCliente : Entidade
{
    public int VendaItemId { get; set; }
}

// Usadas nunca passa do total.
public class PacoteSaldo : Entidade
{
    public int Total { get; set; }
    public int Usadas { get; set; }
}
