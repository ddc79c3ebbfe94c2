using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Saldo do cofre, depósitos, trocos para as gavetas e suprimento.</summary>
public class TesourariaViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Tesouraria.</summary>
    public static bool Pronta => false;

    /// <summary>Tesouraria.</summary>
    public static Type View => typeof(PaginaEmConstrucaoView);

    /// <inheritdoc />
    public override string Titulo => "Tesouraria";

    /// <inheritdoc />
    public override string Descricao => "Cofre, depósitos e trocos";

    /// <inheritdoc />
    public override Task CarregarAsync() => Task.CompletedTask;
}
