namespace PrireFen.Dominio;

// Meta de vendas do mês, da loja (sem colaborador) ou de um colaborador.
public class MetaVenda : Entidade
{
    public DateOnly Mes { get; set; }                   // primeiro dia do mês
    public int? ColaboradorId { get; set; }
}
