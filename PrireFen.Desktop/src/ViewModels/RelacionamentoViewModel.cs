using System.Windows.Controls;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Relacionamento (CRM básico): aniversários, clientes sumidos e mensagens.
/// Página cadastrada e navegável, ainda sem lógica — exibe a mensagem
/// "em construção" para o operador.
/// </summary>
public class RelacionamentoViewModel : PaginaViewModel, IPaginaCatalogo
{
    public override string Titulo => "Relacionamento";
    public override string Descricao => "Aniversários, sumidos e mensagens";
    /// <summary>
    /// Not ready yet: Pronta is false and View points to the shared under-construction screen, like
    /// the other placeholder pages.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);
    // Página em construção não busca dados do banco: nada a atualizar.
    public override Task CarregarAsync() => Task.CompletedTask;
}
