namespace PrireFen.Dominio;

// Grupo em que a conta do plano entra na DRE, na ordem da demonstração.
public enum GrupoDre
{
    ReceitaBruta,
    Deducoes,            // impostos sobre vendas, devoluções
    Cmv,
    DespesaOperacional,
    ReceitaFinanceira,
    DespesaFinanceira,
    ImpostoLucro,        // IRPJ e CSLL
    NaoOperacional       // fora do resultado; aceita receita ou despesa
}
