/*
 * Handles change hooks for the posto screen's observable properties, which CommunityToolkit.Mvvm
 * calls after a property changes. Tab flags start tab loading, and sale inputs recompute the
 * preview. Tank and LMC filters reload their data, and a selection in a registration list copies
 * that record into the edit fields. Several hooks only raise change notifications for computed
 * properties that depend on the changed field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Abastecimento de veículo: bicos, tanques, LMC e cadastros do posto.</summary>
public partial class PostoViewModel : PaginaViewModel
{
    /// <summary>Cliente que representa a venda sem cliente identificado.</summary>
    private static readonly Cliente SemCliente = new() { Id = 0, Nome = "(sem cliente)" };

    partial void OnAbaPistaChanged(bool value)
    {
        // Only the tab being switched on starts loading. The hook for the tab being switched off
        // gets false and does nothing, so a switch loads once. The returned task is not awaited.
        if (value) _ = TrocarAbaAsync();
    }
    partial void OnAbaAbastecimentosChanged(bool value)
    {
        if (value) _ = TrocarAbaAsync();
    }

    partial void OnAbaTanquesChanged(bool value)
    {
        if (value) _ = TrocarAbaAsync();
    }

    partial void OnAbaLmcChanged(bool value)
    {
        if (value) _ = TrocarAbaAsync();
    }

    partial void OnAbaCadastrosChanged(bool value)
    {
        if (value) _ = TrocarAbaAsync();
    }

    // ---- Nova venda -------------------------------------------------------

    partial void OnBicoSelecionadoChanged(Bico? value) => AtualizarPrevia();

    partial void OnModoValorChanged(bool value)
    {
        // RotuloQuantia depends on which mode is on, so the label is notified before the preview
        // is recomputed for the new mode.
        OnPropertyChanged(nameof(RotuloQuantia));
        AtualizarPrevia();
    }

    partial void OnModoLitrosChanged(bool value)
    {
        OnPropertyChanged(nameof(RotuloQuantia));
        AtualizarPrevia();
    }

    partial void OnModoEncerranteChanged(bool value)
    {
        OnPropertyChanged(nameof(RotuloQuantia));
        AtualizarPrevia();
    }

    partial void OnQuantiaChanged(string value) => AtualizarPrevia();

    // ---- Histórico de abastecimentos --------------------------------------

    partial void OnVerHistoricoChanged(bool value)
    {
        // History is fetched only when the panel opens while the list is empty, so later openings
        // reuse the loaded items.
        if (value && Historico.Count == 0)
            ExecutarAsync(CarregarHistoricoAsync);
    }

    // ---- Tanques e LMC ------------------------------------------------------

    partial void OnDataMedicaoChanged(DateTime value)
    {
        // A new date reloads measurements only while the tanks tab is showing.
        if (AbaTanques)
            ExecutarAsync(CarregarMedicoesAsync);
    }

    partial void OnTanqueMedicaoChanged(Tanque? value) => SugerirMomento();

    partial void OnLmcProdutoChanged(Produto? value)
    {
        // While _carregandoLmc is set, filter changes start no page load. Reloads also happen only
        // on the LMC tab.
        if (!_carregandoLmc && AbaLmc)
            ExecutarAsync(CarregarPaginaAsync);
    }

    partial void OnLmcDataChanged(DateTime value)
    {
        if (!_carregandoLmc && AbaLmc)
            ExecutarAsync(CarregarPaginaAsync);
    }

    partial void OnPaginaChanged(LmcPagina? value)
    {
        // These flags are computed from the page, so each is notified again. The note field takes
        // the page's observation, or empty text when there is no page.
        OnPropertyChanged(nameof(PodeFecharLmc));
        OnPropertyChanged(nameof(PodeReabrirLmc));
        OnPropertyChanged(nameof(LmcAberta));
        LmcObservacao = value?.Observacao ?? "";
    }

    // ---- Cadastros: preços --------------------------------------------------

    partial void OnCombustivelSelecionadoChanged(Produto? value)
    {
        // "N3" keeps three decimals in the current culture, so a price of 5.7 shows as 5.700.
        PrecoEdicao = value == null ? "" : value.PrecoVenda.ToString("N3");
        AnpEdicao = value?.CodigoAnp ?? "";
        // The history is cleared before the null return, so deselecting leaves an empty list
        // instead of the previous product's prices.
        HistoricoPrecos.Clear();
        if (value == null) return;
        CarregarHistoricoPrecosAsync(value.Id);
    }

    partial void OnModeloSelecionadoChanged(CombustivelModelo? value)
    {
        AnpModelo = value?.CodigoAnp ?? "";
    }

    partial void OnTanqueSelecionadoChanged(Tanque? value)
    {
        // Deselecting keeps the form's current values, and only a real selection overwrites them.
        if (value == null) return;
        TanqueEdicaoId = value.Id;
        TanqueNumero = value.Numero.ToString();
        // The product is matched by Id. If no match exists, TanqueProduto becomes null.
        TanqueProduto = Combustiveis.FirstOrDefault(c => c.Id == value.ProdutoId);
        // "0.###" drops trailing zeros, so a capacity of 15000.500 shows as 15000.5.
        TanqueCapacidade = value.Capacidade.ToString("0.###");
        TanqueAtivo = value.Ativo;
        OnPropertyChanged(nameof(TituloTanque));
    }

    partial void OnTanqueEdicaoIdChanged(int value) => OnPropertyChanged(nameof(TituloTanque));

    partial void OnBicoCadSelecionadoChanged(Bico? value)
    {
        if (value == null) return;
        BicoEdicaoId = value.Id;
        BicoNumero = value.Numero.ToString();
        // A nozzle with no pump number shows an empty field.
        BicoBomba = value.Bomba?.ToString() ?? "";
        BicoTanque = TanquesCad.FirstOrDefault(t => t.Id == value.TanqueId);
        BicoEncerrante = value.EncerranteAtual.ToString("N3");
        BicoAtivo = value.Ativo;
        OnPropertyChanged(nameof(TituloBico));
    }

    partial void OnBicoEdicaoIdChanged(int value)
    {
        // BicoEdicaoId decides between new and existing nozzle, so every property derived from it
        // is notified.
        OnPropertyChanged(nameof(TituloBico));
        OnPropertyChanged(nameof(BicoNovo));
        OnPropertyChanged(nameof(RotuloEncerrante));
        OnPropertyChanged(nameof(PodeAjustarEncerrante));
    }
}
