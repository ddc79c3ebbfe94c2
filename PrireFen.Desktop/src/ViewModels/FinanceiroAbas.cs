using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Base das abas do Financeiro: cada aba carrega os próprios dados ao ser
/// exibida e reusa o <see cref="FinanceiroServico"/>.</summary>
public abstract class AbaFinanceiroViewModel : ObservableObject
{
    /// <summary>
    /// Each tab holds its own service instance.
    /// </summary>
    protected FinanceiroServico Servico { get; } = new();
    public FinanceiroViewModel Pai { get; }

    protected AbaFinanceiroViewModel(FinanceiroViewModel pai) => Pai = pai;

    /// <summary>Recarrega os dados da aba (chamado ao abrir/atualizar).</summary>
    public abstract Task CarregarAsync();

    /// <summary>Abre um diálogo de edição/lançamento e diz se salvou.</summary>
    protected static bool Janela(Func<bool> abrir)
    {
        var ok = false;
        // ok becomes true only if abrir runs and returns true.
        Dialogo.Tentar(() => ok = abrir());
        return ok;
    }

    private CancellationTokenSource? _atraso;

    /// <summary>Recarrega com pequeno atraso (debounce), para digitação em busca.</summary>
    protected async void RecarregarComAtraso(int ms = 250)
    {
        // Cancels the pending wait, so only the last call within ms reloads.
        _atraso?.Cancel();
        var fonte = _atraso = new CancellationTokenSource();
        try { await Task.Delay(ms, fonte.Token); }
        catch (TaskCanceledException) { return; }
        // The reload goes through the parent, so errors are handled as for any other load.
        await Pai.Executar(CarregarAsync);
    }
}

/// <summary>Opção do filtro de situação dos títulos (texto exibido + valor do filtro).</summary>
public record OpcaoSituacao(string Nome, SituacaoFiltroTitulo Valor)
{
    /// <summary>
    /// Returns the display text the filter list shows.
    /// </summary>
    public override string ToString() => Nome;
}
