namespace PrireFen.Desktop.Servidor;

using System.Reflection;
using PrireFen.Dominio;

/// <summary>
/// Catálogo dos "apps" do portal. A tela inicial monta os botões a partir desta lista.
/// </summary>
internal static class AppsMobile
{
    /// <summary>
    /// Os recursos embutidos no .exe: um app só aparece se a página dele estiver entre eles.
    /// </summary>
    private static readonly HashSet<string> Recursos = Assembly.GetExecutingAssembly().GetManifestResourceNames().ToHashSet();

    /// <summary>
    /// Permitidos keeps this order when it filters. An app appears only if its page is embedded as
    /// "mobile.{Nome}.html". Apps marked SoComVendaPeloCelular also need the edition to allow
    /// selling by phone. Each Permitido check runs on every call, so module and peripheral state is
    /// read fresh each time. A module switched off hides its buttons on the next request, with no
    /// restart needed.
    /// </summary>
    private static readonly AppMobile[] Todos =
    [
        new("vender", "Vender", "Venda de balcão com baixa no estoque", "🛒", u => PrireFen.Dados.Servicos.Permissao.Pode(u, "venda.usar"))
            { SoComVendaPeloCelular = true },
        new("loja", "Loja", "Produtos e estoque: consultar, cadastrar e movimentar", "📦", _ => true),
        new("atendimento", "Atendimento", "Comandas, mesas e pedidos", "🍽\uFE0F", _ => PrireFen.Dados.Servicos.Modulos.Ativo("pedidos")),
        new("delivery", "Delivery", "Pedidos para entrega", "🛵", _ => PrireFen.Dados.Servicos.Modulos.Ativo("pedidos")),
        new("cozinha", "Cozinha", "Tela de preparo (tablet)", "👨\u200D🍳", _ => PrireFen.Dados.Servicos.Modulos.Ativo("pedidos")),
        new("vendedor", "Vendedor", "Vendas e condicionais", "🛍\uFE0F", _ => PrireFen.Dados.Servicos.Modulos.Ativo("orcamentos")),
        new("servicos", "Serviços", "Agenda e ordens de serviço", "🛠\uFE0F", _ => PrireFen.Dados.Servicos.Modulos.Ativo("os") || PrireFen.Dados.Servicos.Modulos.Ativo("agenda")),
        new("entregas", "Entregas", "Entregas do dia", "🚚", _ => PrireFen.Dados.Servicos.Modulos.Ativo("entregas")),
        new("posto", "Posto", "Abastecimentos e bicos", "⛽", _ => PrireFen.Dados.Servicos.Modulos.Ativo("posto")),
        new("gestor", "Gestor", "Números da loja e autorizações", "📈", u => u.EhAdministrador),
        new("dispositivos", "Cancelas e relés", "Abrir cancela, catraca ou relé", "🚧",
            u => u.EhAdministrador && PrireFen.Desktop.Perifericos.Hub.ModuloLigado()),
    ];

    /// <summary>Os apps que este usuário pode usar na edição atual.</summary>
    public static IReadOnlyList<AppMobile> Permitidos(Usuario u) => Permitidos(u, Edicao.Atual);

    /// <summary>Versão testável: a edição entra como parâmetro.</summary>
    public static IReadOnlyList<AppMobile> Permitidos(Usuario u, Edicao edicao) =>
        Todos.Where(a => Recursos.Contains($"mobile.{a.Nome}.html") &&
                         (!a.SoComVendaPeloCelular || edicao.VenderPeloCelular) &&
                         a.Permitido(u)).ToList();
}
