/*
 * Registers the Devoluções page in the catalog as not ready and maps it to the under-construction
 * view. Its Catalogo attribute also carries ComoUtilizar text describing how users reach the page.
 */
using System.ComponentModel;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Devoluções — lista das devoluções/trocas feitas. Ainda não implementado.</summary>
[Catalogo("Devoluções", @"M11,3 L5,9 l6,6 M5,9 h7 a6,6 0 0 1 0,12 M21,15 a6,6 0 0 1 -9,5", NomeAmigavel = "Devoluções e trocas", Pronta = false,
    ComoUtilizar = "Pode ser acessada clicando no botão direito do menu principal (caso o acesso dela tenha sido concedido) e depois selecionando a opção “devolução”. Você também pode acessar essa página pela página inicial do sistema, clicando no botão “Acessar Página”.",
    Tags = "devolucao troca estorno cancelar")]
[Description("Devoluções e trocas feitas")]
public class DevolucoesViewModel : PaginaViewModel, IPaginaCatalogo
{
    /// <summary>
    /// This property and Pronta = false in the attribute state the same flag, so change both
    /// together.
    /// </summary>
    public static bool Pronta => false;
    public static Type View => typeof(Views.PaginaEmConstrucaoView);

    public override string Titulo => "Devoluções";
    public override string Descricao => "Devoluções e trocas feitas";
    /// <summary>
    /// Loading completes at once because the view has no data.
    /// </summary>
    public override Task CarregarAsync() => Task.CompletedTask;
}
