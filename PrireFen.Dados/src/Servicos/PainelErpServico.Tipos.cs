using PrireFen.Dominio;

namespace PrireFen.Dados.Servicos;

/// <summary>Quantidade e valor do que vence hoje e do que está vencido, para o painel do ERP.</summary>
public record PainelErpContas(int HojeQtd, decimal HojeValor, int VencidasQtd, decimal VencidasValor)
{
    /// <summary>Quantidade de hoje mais a das vencidas.</summary>
    public int TotalQtd => HojeQtd + VencidasQtd;

    /// <summary>Valor de hoje mais o das vencidas.</summary>
    public decimal TotalValor => HojeValor + VencidasValor;
}

/// <summary>Título aberto com os campos que o cartão do painel mostra.</summary>
public record PainelErpTitulo(
    int Id,
    TipoTitulo Tipo,
    string Descricao,
    string? Pessoa,
    DateOnly Vencimento,
    decimal Saldo,
    int Parcela,
    int TotalParcelas)
{
    /// <summary>Se o título venceu antes de hoje.</summary>
    public bool Vencido(DateOnly hoje) => Vencimento < hoje;
}
