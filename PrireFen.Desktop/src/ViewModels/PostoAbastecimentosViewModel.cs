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
    /// <summary>Opções do filtro; a primeira (todos os status) é a inicial.</summary>
    public static IReadOnlyList<OpcaoStatusAbastecimento> Todos { get; } =
    [
        new("Todos", null),
        .. new[] { StatusAbastecimento.Pendente, StatusAbastecimento.Finalizado, StatusAbastecimento.Afericao, StatusAbastecimento.Cancelado }
            .Select(s => new OpcaoStatusAbastecimento(PostoServico.StatusTexto(s), s))
    ];

    /// <summary>
    /// Overrides the record's generated ToString so lists show only Nome.
    /// </summary>
    public override string ToString() => Nome;
}

/// <summary>Opção de momento da medição do abastecimento.</summary>
public record OpcaoMomentoMedicao(string Nome, MomentoMedicao Momento)
{
    /// <summary>Abertura, fechamento e avulsa, nessa ordem (a sugestão do momento conta com ela).</summary>
    public static IReadOnlyList<OpcaoMomentoMedicao> Todos { get; } =
        [.. new[] { MomentoMedicao.Abertura, MomentoMedicao.Fechamento, MomentoMedicao.Avulsa }
            .Select(m => new OpcaoMomentoMedicao(PostoServico.MomentoTexto(m), m))];

    public override string ToString() => Nome;
}
