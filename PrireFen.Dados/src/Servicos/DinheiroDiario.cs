namespace PrireFen.Dados.Servicos;

/// <summary>Arredondamentos usados nos resumos diários do assistente (valores e quantidades em 3 casas).</summary>
public static class DinheiroDiario
{
    /// <summary>Valor em 3 casas, arredondamento comercial (away from zero).</summary>
    public static decimal N3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

    /// <summary>Quantidades de estoque: 3 casas, como gravadas no banco.</summary>
    public static class Quantidade
    {
        public static decimal Arredondar(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
    }
}
