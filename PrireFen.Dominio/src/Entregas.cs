namespace PrireFen.Dominio;

// ---------- Áreas de entrega ----------

public class AreaEntrega : Entidade
{
    public string Bairros { get; set; } = "";             // bairros atendidos, texto livre
}

// ---------- Viagens do entregador ----------

public class Viagem : Entidade
{
    public int EntregadorId { get; set; }
    public short Status { get; set; }
}

// Uma parada liga um pedido ou uma entrega, nunca os dois.
public class ViagemParada : Entidade
{
    public int? PedidoId { get; set; }
    public int? EntregaId { get; set; }
    public int? VendaId { get; set; }                     // sem FK
    public ResultadoParada Resultado { get; set; }        // 0 = ainda pendente
    public Guid? ChaveBaixa { get; set; }                 // idempotência da baixa
}

public enum ResultadoParada { }

// ---------- Entregas de venda ou documento ----------

public class Entrega : Entidade
{
    public int? VendaId { get; set; }
    public int? DocumentoId { get; set; }
}

public class EntregaItem : Entidade
{
    public int? VendaItemId { get; set; }
    public int? DocumentoItemId { get; set; }
    public decimal Quantidade { get; set; }
}

// Situação de entrega de um item vendido.
public enum StatusEntregaItem { NaoAplica }
