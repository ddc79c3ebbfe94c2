namespace PrireFen.Dominio;

public class RegraComissao : Entidade
{
    public bool Ativa { get; set; } = true;
}

// Um lançamento por item, colaborador e tipo; devolução e baixa geram os seus.
public class ComissaoLancamento : Entidade
{
    public int ColaboradorId { get; set; }
    public short Tipo { get; set; }
    public int? VendaId { get; set; }
    public int? VendaItemId { get; set; }
    public int? DevolucaoId { get; set; }
    public int? BaixaTituloId { get; set; }
    public int? FechamentoId { get; set; }
    public bool Disponivel { get; set; }                  // liberada para pagar
}

public class FechamentoComissao : Entidade
{
}
