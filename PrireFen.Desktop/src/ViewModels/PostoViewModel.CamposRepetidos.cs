/*
 * Declares the bindable state for PostoViewModel's repeated form fields. Each [ObservableProperty]
 * field makes the CommunityToolkit source generator emit a public property that raises change
 * notification when set; for example, _dataMedicao becomes DataMedicao. The fields form groups for
 * a tank measurement entry, an LMC page with its export range, three boolean toggles, and editors
 * for fuel, model, tank and nozzle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

public partial class PostoViewModel : PaginaViewModel
{
    /// <summary>
    /// Date defaults come from DateTime.Today once, when the view model is constructed, and are not
    /// refreshed afterwards.
    /// </summary>
    [ObservableProperty] private DateTime _dataMedicao = DateTime.Today;
    [ObservableProperty] private Tanque? _tanqueMedicao;
    [ObservableProperty] private OpcaoMomentoMedicao? _momentoSelecionado;
    /// <summary>
    /// Volume, price, capacity and similar inputs are held as entered text, not as numbers.
    /// </summary>
    [ObservableProperty] private string _volumeMedicao = "";
    [ObservableProperty] private string _obsMedicao = "";
    [ObservableProperty] private string _resumoNiveis = "";

    [ObservableProperty] private Produto? _lmcProduto;
    [ObservableProperty] private DateTime _lmcData = DateTime.Today;
    [ObservableProperty] private LmcPagina? _pagina;
    [ObservableProperty] private string _lmcObservacao = "";
    /// <summary>
    /// The default tolerance is display text with a comma decimal separator.
    /// </summary>
    [ObservableProperty] private string _tolerancia = "0,5 L";
    /// <summary>
    /// The export range defaults to the past month: if constructed on 15 March, it spans 15
    /// February to 15 March.
    /// </summary>
    [ObservableProperty] private DateTime _exportarDe = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime _exportarAte = DateTime.Today;

    [ObservableProperty] private bool _cadCombustiveis;
    [ObservableProperty] private bool _cadTanques;
    [ObservableProperty] private bool _cadBicos;

    [ObservableProperty] private Produto? _combustivelSelecionado;
    [ObservableProperty] private string _precoEdicao = "";
    [ObservableProperty] private string _anpEdicao = "";
    [ObservableProperty] private CombustivelModelo? _modeloSelecionado;
    [ObservableProperty] private string _precoModelo = "";
    [ObservableProperty] private string _anpModelo = "";
    [ObservableProperty] private string _estoqueModelo = "";
    [ObservableProperty] private Tanque? _tanqueSelecionado;
    [ObservableProperty] private int _tanqueEdicaoId = 0;
    [ObservableProperty] private string _tanqueNumero = "";
    [ObservableProperty] private Produto? _tanqueProduto;
    [ObservableProperty] private string _tanqueCapacidade = "";
    /// <summary>
    /// The tank editor's active flag starts out true.
    /// </summary>
    [ObservableProperty] private bool _tanqueAtivo = true;
    [ObservableProperty] private Bico? _bicoCadSelecionado;
    [ObservableProperty] private int _bicoEdicaoId = 0;
    [ObservableProperty] private string _bicoNumero = "";
    [ObservableProperty] private string _bicoBomba = "";
    [ObservableProperty] private Tanque? _bicoTanque;
    [ObservableProperty] private string _bicoEncerrante = "";
}
