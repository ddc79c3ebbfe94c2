using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Base de cada aba do menu: título, descrição, carga inicial e o indicador
/// de carregamento.
/// </summary>
public abstract partial class PaginaViewModel : ObservableObject
{
    [ObservableProperty] private bool _carregando;

    public abstract string Titulo { get; }
    public abstract string Descricao { get; }

    /// <summary>Leitura inicial da página (recarregar o que o cliente precisa ver).</summary>
    public abstract Task CarregarAsync();

    /// <summary>
    /// Liga <see cref="Carregando"/> enquanto a ação roda e mostra o erro em
    /// diálogo: uma falha de leitura não derruba a navegação inteira.
    /// </summary>
    protected async Task ExecutarAsync(Func<Task> acao)
    {
        // Raised before the await so the page shows busy for the whole action; the finally lowers
        // it even if the action or dialog throws.
        Carregando = true;
        try
        {
            await acao();
        }
        catch (Exception e)
        {
            // Every exception stops here, so the returned task always completes normally.
            Dialogo.Erro(e);
        }
        finally
        {
            Carregando = false;
        }
    }
}
