namespace PrireFen.Dominio;

// Cliente procurou o produto sem saldo; resolvido quando atendido.
public class InteresseProduto : Entidade
{
    public int ProdutoId { get; set; }
    public DateTime? ResolvidoEm { get; set; }
}

// Validade a acompanhar até ser resolvida.
public class RegistroValidade : Entidade
{
    public DateOnly Validade { get; set; }
    public DateTime? ResolvidoEm { get; set; }
}

// Período em que o produto ficou sem estoque; Fim nulo = ainda em falta.
public class RupturaPeriodo : Entidade
{
    public int ProdutoId { get; set; }
    public DateTime Inicio { get; set; }
    public DateTime? Fim { get; set; }
}

// Resumo diário de venda por produto (tabela derivada). Chave: Data + ProdutoId.
public class ResumoVendaDia
{
    public DateOnly Data { get; set; }
    public int ProdutoId { get; set; }
}
