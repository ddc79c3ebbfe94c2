namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Página declarada no catálogo (CatalogoPaginas): diz pelo próprio tipo se está pronta e qual
/// tela a mostra, sem precisar criar a página.
/// </summary>
public interface IPaginaCatalogo
{
    /// <summary>A página já funciona; falso enquanto usa a tela de "em construção".</summary>
    static abstract bool Pronta { get; }

    /// <summary>Tipo da tela (UserControl) que mostra a página.</summary>
    static abstract Type View { get; }
}
