using CommunityToolkit.Mvvm.ComponentModel;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Segmento que pode ser escolhido, com os módulos que ele traz.</summary>
public partial class SegmentoOpcao : ObservableObject
{
    public SegmentoOpcao(string chave, string nome, string icone, string descricao, string recomendados, string[] modulos)
    {
        Chave = chave;
        Nome = nome;
        Icone = icone;
        Descricao = descricao;
        Recomendados = recomendados;
        Modulos = modulos;
    }

    public string Chave { get; }
    public string Nome { get; }
    public string Icone { get; }
    public string Descricao { get; }
    public string Recomendados { get; }
    public string[] Modulos { get; }

    [ObservableProperty] private bool _selecionado;
}

/// <summary>
/// Módulo (plano) da tela. Ter o interruptor ligado não é o mesmo que estar
/// incluído na licença: quando a licença deixa de cobrir o módulo, a aba
/// continua aparecendo (a venda não para) e o que bloqueia é <see cref="Incluido"/>.
/// </summary>
public partial class ModuloOpcao : ObservableObject
{
    public ModuloOpcao(string chave,
                       string nome,
                       string descricao,
                       string icone,
                       string[] recursos,
                       string publico,
                       string observacao)
    {
        Chave = chave;
        Nome = nome;
        Descricao = descricao;
        Icone = icone;
        Recursos = recursos;
        Publico = publico;
        Observacao = observacao;
        // Set on the field, so no change notification fires here; every new module starts as
        // licensed, which keeps LigadoSemLicenca false until Incluido is cleared.
        _incluido = true;
        _selo = "";
    }

    public string Chave { get; }
    public string Nome { get; }
    public string Descricao { get; }
    public string Icone { get; }
    public string[] Recursos { get; }
    public string Publico { get; }
    public string Observacao { get; }

    [ObservableProperty] private bool _ativo;
    [ObservableProperty] private bool _recomendado;
    /// <summary>
    /// Incluido raises LigadoSemLicenca through this attribute; the Ativo side is raised by hand in
    /// OnAtivoChanged.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LigadoSemLicenca))] private bool _incluido;
    [ObservableProperty] private string _selo;

    /// <summary>Ligado pelo dono, mas fora da licença.</summary>
    public bool LigadoSemLicenca => Ativo && !Incluido;

    /// <summary>Aviso da aba ligada fora da licença; algumas abas ganham uma
    /// frase a mais sobre o que continua funcionando.</summary>
    public string NotaForaDaLicenca
    {
        get
        {
            // Keys match exactly and case-sensitively; any other key adds nothing. Each extra
            // sentence starts with a space because it is appended after "Nenhum dado foi apagado."
            var atras = Chave switch
            {
                "pedidos" or "posto" or "totem" => " O que ficou em aberto ainda pode ser cobrado no caixa.",
                "dispositivos" => " O que já está cadastrado continua abrindo pelo caixa.",
                _ => ""
            };
            return "Estava ligado nesta loja e volta a funcionar assim que a licença incluir este módulo." +
                   " Nenhum dado foi apagado." + atras;
        }
    }

    /// <summary>
    /// Without this hook the out-of-license warning would go stale when the owner flips the switch.
    /// </summary>
    partial void OnAtivoChanged(bool value) => OnPropertyChanged(nameof(LigadoSemLicenca));
}
