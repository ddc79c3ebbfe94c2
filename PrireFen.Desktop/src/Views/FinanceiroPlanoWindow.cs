/*
 * Form for creating or editing a chart-of-accounts entry. The constructor fills the fields either
 * from the entry being edited or from defaults plus an optional suggested code. It also wires the
 * DRE group combo so that a new group resets the nature whenever FinanceiroTextos.NaturezaDoGrupo
 * maps that group to one. SalvarAsync builds a PlanoConta, with Id 0 for a new entry, and sends it
 * with the session user to FinanceiroServico.SalvarPlano on a worker thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Cadastro de uma conta do plano de contas.
/// </summary>
public class FinanceiroPlanoWindow : FinanceiroJanela
{
    private readonly PlanoConta? _editar;
    private readonly TextBox _codigo;
    private readonly TextBox _nome;
    private readonly ComboBox _natureza;
    private readonly ComboBox _grupo;
    private readonly CheckBox _ativa;

    private FinanceiroPlanoWindow(PlanoConta? editar, string? codigoSugerido) : base(
        editar is null ? "Nova conta do plano de contas" : "Editar conta",
        "O grupo do DRE define onde a conta aparece no resumo: Receita Bruta / Desp. Fixa / Desp. Variável (custo do produto) / Investimento / Dívida / Ativo / Passivo.\n" +
        "• Escolha o grupo certo: CUSTO DE PRODUTO (desp. variável venda, a CMV da DRE) NÃO é o mesmo que CUSTOS VARIÁVEIS (outras variáveis, DRE-22 — truque legado F5).\n" +
        "• DIVIDENDOS (DRE-23) não é reproduzido no PrireFen legado — só receita/despesa.\n" +
        "• O FIPE (testeira) é o padrão da empresa hoje, mas serve só de sugestão — há conta-legado de outros modelos (nota dia 13/07).",
        "Salvar", comprimento: 700)
    {
        _editar = editar;
        _codigo = Texto(20, "Ex.: 3.99.02");
        _nome = Texto(120);
        _natureza = Enum(NaturezaConta.Despesa);
        _grupo = Enum(GrupoDre.DespesaOperacional);
        _ativa = new CheckBox { Content = "Ativa" };

        // When editing, every field is copied from the entry. A new entry starts as Despesa,
        // DespesaOperacional and active, with the suggested code or an empty one.
        if (editar is not null)
        {
            _codigo.Text = editar.Codigo;
            _nome.Text = editar.Nome;
            SelecionarEnum(_natureza, editar.Natureza);
            SelecionarEnum(_grupo, editar.GrupoDre);
            _ativa.IsChecked = editar.Ativo;
        }
        else
        {
            _codigo.Text = codigoSugerido ?? "";
            _nome.Text = "";
            SelecionarEnum(_natureza, NaturezaConta.Despesa);
            SelecionarEnum(_grupo, GrupoDre.DespesaOperacional);
            _ativa.IsChecked = true;
        }

        // facilita a vida: ao escolher o grupo do DRE, a natureza (débito/crédito) acompanha
        _grupo.SelectionChanged += (_, _) =>
        {
            // If NaturezaDoGrupo returns null, the nature stays as the user left it; an unreadable
            // group is treated as DespesaOperacional.
            if (FinanceiroTextos.NaturezaDoGrupo(LerEnum<GrupoDre>(_grupo, GrupoDre.DespesaOperacional)) is { } natureza)
            {
                SelecionarEnum(_natureza, natureza);
            }
        };

        Adicionar(Colunas(Campo("CÓDIGO *", _codigo), Campo("NATUREZA *", _natureza)));
        Adicionar(Campo("NOME *", _nome));
        // The required marker on the group label appears only when creating.
        Adicionar(Colunas(Campo(editar is not null ? "GRUPO DO DRE" : "GRUPO DO DRE *", _grupo), Campo("", _ativa)));

        foreach (var combo in new[] { _natureza, _grupo })
        {
            combo.MaxDropDownHeight = 320;
        }

        // A new entry with a suggested code already has its code filled, so focus goes to the
        // name; every other case focuses the code.
        Loaded += (_, _) => (_editar is null && codigoSugerido is not null ? _nome : _codigo).Focus();
    }

    public static bool Abrir(PlanoConta? editar, string? codigoSugerido = null) =>
        new FinanceiroPlanoWindow(editar, codigoSugerido).Mostrar();

    protected override async Task SalvarAsync()
    {
        // Unreadable combos fall back to Despesa and DespesaOperacional, and a null IsChecked
        // counts as inactive.
        var dados = new PlanoConta
        {
            Id = _editar?.Id ?? 0,
            Codigo = _codigo.Text,
            Nome = _nome.Text,
            Natureza = LerEnum<NaturezaConta>(_natureza, NaturezaConta.Despesa),
            GrupoDre = LerEnum<GrupoDre>(_grupo, GrupoDre.DespesaOperacional),
            Ativo = _ativa.IsChecked == true
        };

        var usuario = Sessao.UsuarioId;
        await Task.Run(() => new FinanceiroServico().SalvarPlano(dados, usuario));
    }
}
