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

    [ObservableProperty] private PrireFen.Dados.Servicos.ResumoValidade _resumo30 = new();
    [ObservableProperty] private string _rodapeLotes;
    [ObservableProperty] private string _textoVazioLotes;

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
    [ObservableProperty] private string _buscaProdutoPerda;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TemProdutoPerda))][NotifyPropertyChangedFor(nameof(InfoProdutoPerda))] private Produto _produtoPerda;
    [ObservableProperty] private OpcaoMotivo _motivoPerda;
    [ObservableProperty] private string _qtdPerda;
    [ObservableProperty] private string _obsPerda;
    [ObservableProperty] private OpcaoLote _lotePerda;
    [ObservableProperty] private string _previaPerda;

    // ===== Aba Histórico de Perdas =====
    [ObservableProperty] private DateTime _perdaDe = DateTime.Today.AddDays(-30);
    /// <summary>
    /// The loss-history filter defaults to the last 30 days through today.
    /// </summary>
    [ObservableProperty] private DateTime _perdaAte = DateTime.Today;
    [ObservableProperty] private OpcaoMotivo _filtroMotivo;
    [ObservableProperty] private string _buscaPerdas = string.Empty;
    [ObservableProperty] private bool _agruparPorProduto;
    [ObservableProperty] private string _totalPerdas;

    partial void OnAbaPerdasChanged(bool value)
    {
        if (value && !_perdasCarregadas) CarregarPerdasAsync();
    }

    // ===== Aba Inventário =====
    [ObservableProperty] private bool _mostrarEncerrados;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TemInventario))] private InventarioResumo _inventarioSelecionado;
    /// <summary>
    /// Changing the current stocktake refreshes both InventarioAberto and TemInventario.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(InventarioAberto))][NotifyPropertyChangedFor(nameof(TemInventario))] private InventarioResumo _inventarioAtual;
    [ObservableProperty] private FiltroItensInventario _filtroItens = FiltroItensInventario.Todos;
    [ObservableProperty] private string _buscaItens = string.Empty;
    [ObservableProperty] private string _rodapeItens;
    [ObservableProperty] private bool _zerarNaoContados;

    partial void OnAbaInventarioChanged(bool value)
    {
        if (value && !_inventarioCarregado) CarregarInventariosAsync();
    }

    // ===== Aba Contagem (coletor) =====
    [ObservableProperty] private string _codigoContagem;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TemItemContagem))] private ItemInventarioInfo _itemContagem;
    [ObservableProperty] private string _qtdContagem;
    [ObservableProperty] private bool _somarContagem;
    [ObservableProperty] private bool _leituraRapida = true;
    [ObservableProperty] private string _statusContagem;
    [ObservableProperty] private bool _statusContagemErro;
}
