using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Linha da lateral: um dos grupos ("Venda", "Estoque", ...) ou uma página dentro de um deles. Os cabeçalhos entram na mesma lista pra a busca poder esconder um grupo de uma vez só, quando nada dentro dele bate.</summary>
public abstract partial class ItemMenu : ObservableObject
{
    /// <summary>A busca esconde as linhas que não batem, sem ela toda página volta a aparecer.</summary>
    [ObservableProperty]
    private bool _visivel;
}

/// <summary>Cabeçalho de um grupo da lateral — "Venda", "Estoque", ... Só agrupa visualmente, não é uma página.</summary>
public sealed class ItemMenuGrupo : ItemMenu
{
    /// <summary>
    /// The caller decides which group is first; nothing here checks that only one is.
    /// </summary>
    public ItemMenuGrupo(string titulo, bool primeiro)
    {
        Titulo = titulo;
        Primeiro = primeiro;
    }

    public string Titulo { get; }

    /// <summary>O primeiro grupo cola no topo da lateral; os demais ganham um respiro antes de abrir um grupo novo.</summary>
    public bool Primeiro { get; }
}

/// <summary>Uma página da lateral.</summary>
public sealed partial class ItemMenuPagina : ItemMenu
{
    /// <summary>
    /// Titulo and Dica are copied from the page, and an object initializer can replace them after
    /// this constructor runs.
    /// </summary>
    public ItemMenuPagina(PaginaInfo pagina)
    {
        Pagina = pagina;
        Titulo = pagina.Titulo;
        Dica = pagina.Dica;
    }

    public PaginaInfo Pagina { get; }

    /// <summary>Título de exibição: começa como o da página, e pode ser trocado na criação da linha.</summary>
    public string Titulo { get; init; }

    /// <summary>O que é a página, não o nome dela; começa como a dica da página.</summary>
    public string Dica { get; init; }

    /// <summary>Página aberta agora — destaca a linha certa na lateral.</summary>
    [ObservableProperty]
    private bool _selecionado;
}

/// <summary>Linha de ação da lateral: em vez de abrir uma página, executa um comando no clique.</summary>
public sealed class ItemMenuAcao : ItemMenu
{
    /// <summary>
    /// Mostrar is a function, not a value, so the line's visibility follows whatever state it reads
    /// each time it is called.
    /// </summary>
    public ItemMenuAcao(string titulo, string icone, System.Windows.Input.ICommand comando, Func<bool> mostrar)
    {
        Titulo = titulo;
        Icone = icone;
        Comando = comando;
        Mostrar = mostrar;
    }

    public string Titulo { get; }

    public string Icone { get; }

    /// <summary>
    /// Clicking runs this command; no page is opened.
    /// </summary>
    public System.Windows.Input.ICommand Comando { get; }

    /// <summary>Diz se a linha deve aparecer, consultado na hora em vez de guardado.</summary>
    public Func<bool> Mostrar { get; }
}
