namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Ficha de uma página para o catálogo: nome, ícone (caminho de um desenho 24x24), o nome que o
/// lojista entende, se já está pronta, as palavras que a busca acha e como chegar nela.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CatalogoAttribute : Attribute
{
    public CatalogoAttribute(string titulo, string icone)
    {
        Titulo = titulo;
        Icone = icone;
    }

    public string Titulo { get; }

    /// <summary>Dados de um Path (geometria), no quadro de 24x24.</summary>
    public string Icone { get; }

    /// <summary>O nome sem jargão, para quem não conhece o termo técnico.</summary>
    public string? NomeAmigavel { get; set; }

    public bool Pronta { get; set; }

    /// <summary>Palavras separadas por espaço, sem acento, que levam a esta página na busca.</summary>
    public string? Tags { get; set; }

    /// <summary>Texto de ajuda: como usar e por onde se chega na página.</summary>
    public string? ComoUtilizar { get; set; }
}
