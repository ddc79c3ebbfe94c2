namespace PrireFen.Dominio;

// ---------- Objetos do cliente ----------

// Aparelho, veículo ou peça que o cliente deixa para serviço.
public class ObjetoCliente : Entidade
{
    public int ClienteId { get; set; }
    public string? Placa { get; set; }
}

public class LembreteObjeto : Entidade
{
    public int ObjetoId { get; set; }
    public int? OrdemServicoId { get; set; }              // sem FK
}

// ---------- Situações da OS ----------

public class OsSituacao : Entidade
{
    public string Nome { get; set; } = "";
    public string Cor { get; set; } = "";
    public int Ordem { get; set; }
    public bool Inicial { get; set; }                     // situação de abertura
    public bool ReservaPecas { get; set; }
    public bool BloqueiaEdicao { get; set; }
    public bool Pronta { get; set; }
    public bool Entregue { get; set; }
    public bool Cancelada { get; set; }
    public bool Ativa { get; set; } = true;
}

// ---------- Ordem de serviço ----------

public class OrdemServico : Entidade
{
    public int SituacaoId { get; set; }
    public int? ObjetoId { get; set; }
    public int? TecnicoId { get; set; }
    public int? GarantiaDeId { get; set; }                // OS de origem, quando é garantia
    public int? VendaId { get; set; }                     // sem FK

    public string? Defeito { get; set; }
    public string? Laudo { get; set; }
    public string? Solucao { get; set; }
    public string? ObservacaoInterna { get; set; }
}

public class OrdemServicoItem : Entidade
{
}

public class OsHistorico : Entidade
{
    public string Texto { get; set; } = "";
}
