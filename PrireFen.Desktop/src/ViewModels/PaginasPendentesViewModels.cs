/*
 * Four menu tabs (customer objects, quotes, service orders and session packages) share one shape:
 * static Pronta and View for the catalogue, fixed Titulo and Descricao, and a CarregarAsync that
 * does no work, so none of them uses ExecutarAsync or sets Carregando.
 */
using System;
using System.Threading.Tasks;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Abas do menu que ainda não estão prontas: cada uma só traz título e
/// descrição e abre a tela "Em construção".
/// </summary>
public class ObjetosClienteViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// Pronta and View are static, so they can be read from the type without creating the view
    /// model.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Objetos do cliente";
    public override string Descricao => "Veículos, equipamentos e animais dos clientes";
    /// <summary>
    /// Returns an already completed task, so awaiting it ends at once and cannot fail.
    /// </summary>
    public override Task CarregarAsync() => Task.CompletedTask;
}

public class OrcamentosViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Orçamentos";
    public override string Descricao => "Orçamentos abertos, vencidos e concluídos";
    public override Task CarregarAsync() => Task.CompletedTask;
}

public class OrdensServicoViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Ordens de serviço";
    public override string Descricao => "Serviços em andamento";
    public override Task CarregarAsync() => Task.CompletedTask;
}

public class PacotesViewModel : PaginaViewModel, IPaginaCatalogo
{
    public static bool Pronta => false;
    /// <summary>
    /// View holds a type, not an instance; all four tabs point at the same PaginaEmConstrucaoView.
    /// </summary>
    public static Type View => typeof(PaginaEmConstrucaoView);

    public override string Titulo => "Pacotes";
    public override string Descricao => "Pacotes de sessões vendidos";
    public override Task CarregarAsync() => Task.CompletedTask;
}
