/*
 * Dialog for moving money between two financial accounts. It needs at least two accounts and
 * preselects an origin and a different destination. On save it reads the ids, date, amount and
 * description on the UI thread, then calls FinanceiroServico.Transferir with the session user on a
 * worker thread.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Transferência entre contas (não é receita nem despesa: neutra).
/// </summary>
public class FinanceiroTransferenciaWindow : FinanceiroJanela
{
    private readonly ComboBox _origem;
    private readonly ComboBox _destino;
    private readonly DatePicker _data = Data(DateOnly.FromDateTime(DateTime.Today));
    private readonly TextBox _valor;

    private readonly TextBox _descricao = Texto(120);

    private FinanceiroTransferenciaWindow(ContaFinanceira? origem, IReadOnlyList<ContaFinanceira> contas)
        : base("Transferência entre contas",
            "Ex.: depósito do dinheiro do caixa no banco. Não é receita nem despesa: não entra na DRE.",
            "Transferir", comprimento: 540)
    {
        // Two accounts are needed so the destination can start on one other than the origin; with
        // a single account, First below would throw.
        if (contas.Count < 2)
        {
            throw new RegraNegocioException("É preciso ter ao menos duas contas financeiras ativas.");
        }

        // A null origin, or one not in the list, falls back to contas[0].
        var contaOrigem = contas.FirstOrDefault(c => c.Id == origem?.Id) ?? contas[0];

        _origem = Combo(contas, contaOrigem, "Nome");
        // "Para" já começa numa conta diferente da "De"
        _destino = Combo(contas, contas.First(c => c.Id != contaOrigem.Id), "Nome");
        _valor = Valor();
        Adicionar(Colunas(Campo("DE (ORIGEM) *", _origem), Campo("PARA (DESTINO) *", _destino)));
        Adicionar(Colunas(Campo("DATA *", _data), Campo("VALOR (R\u2060$) *", _valor)));
        Adicionar(Campo("DESCRIÇÃO", _descricao));

        Loaded += (_, _) => _valor.Focus();
    }

    public static bool Abrir(ContaFinanceira? origem, IReadOnlyList<ContaFinanceira> contas) =>
        new FinanceiroTransferenciaWindow(origem, contas).Mostrar();

    protected override async Task SalvarAsync()
    {
        // Each side must be selected, otherwise RegraNegocioException stops the save before any
        // service call.
        var o = (_origem.SelectedItem as ContaFinanceira
            ?? throw new RegraNegocioException("Escolha a conta de origem.")).Id;
        var d = (_destino.SelectedItem as ContaFinanceira
            ?? throw new RegraNegocioException("Escolha a conta de destino.")).Id;
        var data = LerData(_data, "a data");
        var valor = LerValor(_valor, "o valor", true);
        var desc = _descricao.Text;
        var usuario = Sessao.UsuarioId;

        await Task.Run(() => new FinanceiroServico().Transferir(o, d, data, valor, desc, usuario));
    }
}
