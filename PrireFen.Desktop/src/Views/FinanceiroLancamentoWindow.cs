/*
 * Form for posting a one-off income or expense straight to a financial account. The constructor
 * checks that accounts exist, preselects one, and filters the chart of accounts by the nature that
 * matches the movement type, plus the allowed neutral entries. SalvarAsync collects the selections
 * into LancamentoDados and hands them, with the session user, to FinanceiroServico.LancarAvulso
 * off the UI thread. When Abrir gets no neutral set, it passes PlanosNeutros.Nenhum.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Lança uma receita ou despesa avulsa direto numa conta financeira.
/// </summary>
public class FinanceiroLancamentoWindow : FinanceiroJanela
{
    private readonly TipoMovimentoFinanceiro _tipo;

    private readonly ComboBox _conta;
    private readonly DatePicker _data;
    private readonly TextBox _valor;
    private readonly TextBox _descricao;
    private readonly ComboBox _plano;
    private readonly ComboBox _centro;

    private FinanceiroLancamentoWindow(TipoMovimentoFinanceiro tipo, ContaFinanceira conta,
        IReadOnlyList<ContaFinanceira> contas, IReadOnlyList<PlanoConta> planos,
        IReadOnlyList<CentroCusto> centros, PlanosNeutros neutros)
        : base(tipo == TipoMovimentoFinanceiro.Entrada ? "Lançar receita" : "Lançar despesa",
            tipo == TipoMovimentoFinanceiro.Entrada
                ? "Venda de balcão, entrada avulsa… Cai na conta escolhida já baixado, sem guia."
                : "Despesa à vista (energia, frete, material).",
            tipo == TipoMovimentoFinanceiro.Entrada ? "Lançar receita" : "Lançar despesa")
    {
        _tipo = tipo;

        // Checked before any combo is built, because the fallback to contas[0] below needs at
        // least one account.
        if (contas.Count == 0)
        {
            throw new RegraNegocioException(
                "Cadastre ao menos uma conta financeira (financeiro) antes de lançar.");
        }

        // Preselects the given account only if it is in the list; a null conta or a missing Id
        // falls back to the first. For example, conta Id 7 absent from the list selects contas[0].
        var contaInicial = contas.FirstOrDefault(c => c.Id == conta?.Id) ?? contas[0];

        _conta = Combo(contas, contaInicial, "Nome");
        _data = Data(DateOnly.FromDateTime(DateTime.Today));
        _valor = Valor();
        _descricao = Texto(200, "Opcional");

        var natureza = tipo == TipoMovimentoFinanceiro.Entrada ? NaturezaConta.Receita : NaturezaConta.Despesa;
        // Active plans of the matching nature come first, with neutral ones excluded. Active
        // neutral plans are appended after them: all of them for income, but for an expense only
        // the one whose Id equals neutros.RepassePdv. Plan and cost center start with no
        // selection.
        _plano = Combo(
            planos.Where(p => p.Ativo && p.Natureza == natureza && !neutros.Contem(p.Id))
                .Concat(planos.Where(p => p.Ativo && neutros.Contem(p.Id) &&
                    (tipo == TipoMovimentoFinanceiro.Entrada || p.Id == neutros.RepassePdv)))
                .ToList(),
            null, "Nome");
        _centro = Combo(centros.Where(c => c.Ativo).ToList(), null, "Nome");

        var linhaData = Colunas(Campo("DATA *", _data), Campo("VALOR (R\u2060$) *", _valor));

        Adicionar(Campo("CAIXA / CONTA *", _conta, 12));
        Adicionar(linhaData);
        Adicionar(Campo("DESCRIÇÃO", _descricao));
        Adicionar(Campo("PLANO DE CONTAS", _plano));
        Adicionar(Campo("CENTRO DE CUSTO", _centro));

        Loaded += (_, _) => _valor.Focus();
    }

    public static bool Abrir(TipoMovimentoFinanceiro tipo, ContaFinanceira conta,
        IReadOnlyList<ContaFinanceira> contas, IReadOnlyList<PlanoConta> planos,
        IReadOnlyList<CentroCusto> centros, PlanosNeutros? neutros = null) =>
        new FinanceiroLancamentoWindow(tipo, conta, contas, planos, centros,
            neutros ?? PlanosNeutros.Nenhum).Mostrar();

    protected override async Task SalvarAsync()
    {
        // A missing account throws RegraNegocioException, while an empty plan or cost center just
        // becomes a null id.
        var dados = new LancamentoDados
        {
            ContaFinanceiraId = (_conta.SelectedItem as ContaFinanceira
                ?? throw new RegraNegocioException("Escolha a conta.")).Id,
            Data = LerData(_data, "a data"),
            Tipo = _tipo,
            Valor = LerValor(_valor, "o valor", true),
            Descricao = _descricao.Text,
            PlanoContaId = (_plano.SelectedItem as PlanoConta)?.Id,
            CentroCustoId = (_centro.SelectedItem as CentroCusto)?.Id
        };

        // Captured on the UI thread so the worker lambda doesn't read session state or controls.
        var usuario = Sessao.UsuarioId;
        await Task.Run(() => new FinanceiroServico().LancarAvulso(dados, usuario));
    }
}
