namespace PrireFen.Dominio;

// De qual item vem a reserva.
public enum OrigemReserva { Venda, Orcamento, OrdemServico }

/// <summary>Ativa (1) é a que ainda segura saldo; os índices filtram por esse número.</summary>
public enum StatusReservaEstoque { Ativa = 1, Usada, Liberada }

// Reserva de estoque de um item: soma no EstoqueReservado do produto enquanto ativa.
public class ReservaEstoque : Entidade
{
    public int ProdutoId { get; set; }
    public decimal Quantidade { get; set; }
    public OrigemReserva Origem { get; set; }
    // Só o item da origem fica preenchido.
    public int? DocumentoItemId { get; set; }
    public int? OrdemServicoItemId { get; set; }
    public int? VendaItemId { get; set; }
    public DateTime? ExpiraEm { get; set; }
    public StatusReservaEstoque Status { get; set; } = StatusReservaEstoque.Ativa;
}
