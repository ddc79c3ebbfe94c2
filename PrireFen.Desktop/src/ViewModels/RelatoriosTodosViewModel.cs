using System.Windows.Controls;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Catálogo completo de relatórios, por grupo. Página cadastrada e
/// navegável, ainda sem lógica — exibe a mensagem "em construção" para o
/// operador.
/// </summary>
public class RelatoriosTodosViewModel : PaginaViewModel, IPaginaCatalogo
{
    public override string Titulo => "Todos os relatórios";
    public override string Descricao => "Catálogo completo, por grupo";
    /// <summary>
    /// Pronta false with the shared under-construction View; this catalogue has no lookups or
    /// loading yet.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    // Página em construção não busca dados do banco: nada a atualizar.
    public override Task CarregarAsync() => Task.CompletedTask;
}
