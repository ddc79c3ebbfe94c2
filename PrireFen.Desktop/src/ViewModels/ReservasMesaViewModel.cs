using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Reservas de mesa e fila de espera.</summary>
public class ReservasMesaViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Reservas de mesa e fila de espera.</summary>
    public static bool Pronta => false;

    /// <summary>Reservas de mesa e fila de espera.</summary>
    public static Type View => typeof(PaginaEmConstrucaoView);

    /// <inheritdoc />
    public override string Titulo => "Reservas e fila";

    /// <inheritdoc />
    public override string Descricao => "Reservas de mesa e fila de espera";

    /// <inheritdoc />
    public override Task CarregarAsync() => Task.CompletedTask;
}
