using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Controle de estoque avançado: saldos por depósito, histórico, validades e alertas.
/// </summary>
public partial class ControleEstoqueViewModel : PaginaViewModel
{
    partial void OnAbaDepositosChanged(bool value)
    {
        // Loads only the first time the tab is opened; leaving the tab passes false and is
        // ignored.
        if (value && !_depositosCarregados) CarregarDepositosAsync();
    }

    partial void OnDepositoSelecionadoChanged(DepositoInfo value)
    {
        // Selection changes before the first load are ignored, because the first load fetches the
        // detail itself.
        if (_depositosCarregados) CarregarDetalheDepositoAsync();
    }

    partial void OnBuscaSaldoChanged(string value)
    {
        // The balance search applies only to the balances view, so typing while history is shown
        // does not reload anything.
        if (_depositosCarregados && !VerHistorico) CarregarDetalheDepositoAsync();
    }

    partial void OnVerHistoricoChanged(bool value)
    {
        // VerSaldos is raised by hand so its bindings refresh whenever the view flips between
        // balances and history.
        OnPropertyChanged(nameof(VerSaldos));
        if (_depositosCarregados) CarregarDetalheDepositoAsync();
    }

    partial void OnAbaValidadeChanged(bool value)
    {
        if (value && !_validadeCarregada) CarregarValidadeAsync();
    }

    partial void OnBuscaLoteChanged(string value)
    {
        // Batch searches typed before the expiry tab first loads start no reload.
        if (_validadeCarregada) CarregarValidadeAsync();
    }

    // ===== Aba Perdas (descarte) =====
    partial void OnProdutoPerdaChanged(Produto? value)
    {
        AtualizarPreviaPerda();
        // ProdutoPerdaComLote depende do produto: a mudança é avisada à mão.
        OnPropertyChanged(nameof(ProdutoPerdaComLote));
    }

    partial void OnQtdPerdaChanged(string? value) => AtualizarPreviaPerda();

    // ===== Aba Histórico de Perdas =====
    [ObservableProperty] private DateTime _perdaDe = DateTime.Today.AddDays(-30);
    /// <summary>
    /// The loss-history filter defaults to the last 30 days through today.
    /// </summary>
    [ObservableProperty] private DateTime _perdaAte = DateTime.Today;
    [ObservableProperty] private string _buscaPerdas = string.Empty;

    // Os filtros do histórico só recarregam depois que a aba já carregou uma vez.
    partial void OnPerdaDeChanged(DateTime value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnPerdaAteChanged(DateTime value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnFiltroMotivoChanged(OpcaoMotivo? value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnBuscaPerdasChanged(string value)
    {
        if (_perdasCarregadas) _ = CarregarPerdasAsync();
    }

    partial void OnAbaPerdasChanged(bool value)
    {
        if (value && !_perdasCarregadas) CarregarPerdasAsync();
    }

    // ===== Aba Inventário =====
    [ObservableProperty] private string _buscaItens = string.Empty;

    partial void OnMostrarEncerradosChanged(bool value)
    {
        // Só recarrega depois que a lista de inventários carregou uma vez.
        if (_inventarioCarregado) _ = CarregarInventariosAsync();
    }

    partial void OnInventarioSelecionadoChanged(InventarioResumo? value)
    {
        // _trocandoSelecao: a seleção feita pelo código não passa pela troca de inventário.
        if (!_trocandoSelecao) AoSelecionarInventario(value);
    }

    partial void OnBuscaItensChanged(string value)
    {
        if (InventarioAtual != null) _ = CarregarItensAsync();
    }

    partial void OnAbaInventarioChanged(bool value)
    {
        if (value && !_inventarioCarregado) CarregarInventariosAsync();
    }

    // ===== Aba Contagem (coletor) =====
    [ObservableProperty] private bool _leituraRapida = true;

    partial void OnLeituraRapidaChanged(bool value)
    {
        // Leitura rápida soma cada leitura; desligá-la deixa SomarContagem como está.
        if (value) SomarContagem = true;
    }
}
