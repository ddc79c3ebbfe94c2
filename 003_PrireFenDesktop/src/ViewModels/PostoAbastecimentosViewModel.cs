using PrireFen.Dados.Servicos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using PrireFen.Dominio;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Um abastecimento da lista do Posto, com a seleção para essa tela.</summary>
public partial class LinhaAbastecimento : ObservableObject
{
    public LinhaAbastecimento(AbastecimentoInfo dados, bool marcado)
    {
        Dados = dados;
        // Assigns the field, bypassing the setter, so construction raises no MarcadoMudou.
        _marcado = marcado;
    }

    public AbastecimentoInfo Dados { get; }

    [ObservableProperty] private bool _marcado;

    /// <summary>Disparado quando o usuário marca/desmarca uma linha.</summary>
    public event Action? MarcadoMudou;

    /// <summary>
    /// Fires only on actual changes; handlers read Marcado themselves since no value is passed.
    /// </summary>
    partial void OnMarcadoChanged(bool value) => MarcadoMudou?.Invoke();
}

/// <summary>Opção do filtro de status do abastecimento.</summary>
public record OpcaoStatusAbastecimento(string Nome, StatusAbastecimento? Status)
{
    /// <summary>
    /// Overrides the record's generated ToString so lists show only Nome.
    /// </summary>
    public override string ToString() => Nome;
}

/// <summary>Opção de momento da medição do abastecimento.</summary>
public record OpcaoMomentoMedicao(string Nome, MomentoMedicao Momento)
{
    public override string ToString() => Nome;
}
