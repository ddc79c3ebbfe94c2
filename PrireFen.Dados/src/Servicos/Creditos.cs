namespace PrireFen.Dados.Servicos;

/// <summary>Ponto de acesso ao serviço de crediário — ver <see cref="ICreditoVenda"/>.</summary>
public static class Creditos
{
    /// <summary>
    /// Single shared instance created once at startup; every caller goes through this property.
    /// </summary>
    public static ICreditoVenda Atual { get; } = new CreditoVendaServico();
}
