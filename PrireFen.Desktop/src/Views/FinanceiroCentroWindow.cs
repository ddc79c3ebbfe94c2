/*
 * Dialog for creating or renaming a cost center; on save it sends the id (0 when new), the typed
 * name and the session user to FinanceiroServico.SalvarCentro on a worker thread.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public class FinanceiroCentroWindow : FinanceiroJanela
{
    /// <summary>
    /// Null means a new cost center; otherwise its Id is sent back on save.
    /// </summary>
    private readonly CentroCusto? _editar;

    private readonly TextBox _nome = Texto(80);

    private FinanceiroCentroWindow(CentroCusto? editar) : base(
        editar is null ? "Novo centro de custo" : "Renomear centro de custo",
        "Ex.: Loja, Cozinha, Delivery, Filial centro.",
        "Salvar", comprimento: 440)
    {
        _editar = editar;
        _nome.Text = editar?.Nome ?? "";

        Adicionar(Campo("NOME *", _nome, 4));

        Loaded += (_, _) => { _nome.Focus(); _nome.SelectAll(); };
    }

    public static bool Abrir(CentroCusto? editar) => new FinanceiroCentroWindow(editar).Mostrar();

    protected override async Task SalvarAsync()
    {
        // Values are read on the UI thread before Task.Run, since WPF controls can't be touched
        // from the worker.
        var id = _editar?.Id ?? 0;
        var nome = _nome.Text;
        var usuario = Sessao.UsuarioId;
        await Task.Run(() => new FinanceiroServico().SalvarCentro(id, nome, usuario));
    }
}
