using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Tabelas de preço por cliente, com regra por horário e por quantidade.</summary>
public class TabelasPrecoViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Tabelas de preço — ainda não disponível.</summary>
    public static bool Pronta => false;

    /// <summary>Tabelas de preço — página em construção.</summary>
    public static Type View => typeof(PaginaEmConstrucaoView);

    /// <inheritdoc />
    public override string Titulo => "Tabelas de preço";

    /// <inheritdoc />
    public override string Descricao => "Preço por cliente, horário e quantidade";

    /// <inheritdoc />
    public override Task CarregarAsync() => Task.CompletedTask;
}
