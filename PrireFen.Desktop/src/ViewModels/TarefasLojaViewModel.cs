using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Tarefas da loja com foto padrão.</summary>
public class TarefasLojaViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>Tarefas da loja com foto padrão.</summary>
    public static bool Pronta => false;

    /// <summary>Tarefas da loja com foto padrão.</summary>
    public static Type View => typeof(PaginaEmConstrucaoView);

    /// <inheritdoc />
    public override string Titulo => "Tarefas";

    /// <inheritdoc />
    public override string Descricao => "Repor, conferir e etiquetar";

    /// <inheritdoc />
    public override Task CarregarAsync() => Task.CompletedTask;
}
