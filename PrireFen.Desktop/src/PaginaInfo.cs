using PrireFen.Dados.Servicos;
using PrireFen.Desktop.ViewModels;

namespace PrireFen.Desktop;

/// <summary>
/// Registro estático de uma aba de gestão.
/// </summary>
public sealed record PaginaInfo(
    string Chave,
    string Titulo,
    string Grupo,
    string Icone,
    string[] ModulosQualquer,
    string? Permissao,
    Func<PaginaViewModel> Criar,
    Type View)
{
    /// <summary>Hub ao qual pertence.</summary>
    public string Hub { get; init; }

    /// <summary>Página pronta para uso.</summary>
    public bool Pronta { get; init; }

    /// <summary>Ordem de exibição dentro do hub.</summary>
    public int Ordem { get; init; }

    /// <summary>Quem enxerga a aba.</summary>
    public AcessoPagina Acesso { get; init; }

    /// <summary>Tipo do ViewModel da aba; obrigatório, fora do construtor.</summary>
    public required Type ViewModel { get; init; }

    /// <summary>Dica curta das teclas da página, em uma linha.</summary>
    public string Dica { get; init; }

    /// <summary>
    /// An empty list means no module is required; otherwise any one active module is enough.
    /// </summary>
    public bool ModuloLigado => ModulosQualquer.Length == 0
        || ModulosQualquer.Any(Modulos.Ativo);

    /// <summary>
    /// A page not marked Pronta is never permitted; access values other than Gestao and
    /// Administrador are open to everyone.
    /// </summary>
    public bool Permitida => Pronta && Acesso switch
    {
        AcessoPagina.Gestao => Sessao.PodeGerenciar,
        AcessoPagina.Administrador => Sessao.EhAdministrador,
        _ => true
    };

    public bool Visivel => Permitida && ModuloLigado;
}
