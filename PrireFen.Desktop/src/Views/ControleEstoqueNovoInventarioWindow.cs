/*
 * Dialog that collects the settings for opening a stock count: an optional description, a scope
 * and an optional note. Pedir shows it modally and returns the captured values, or null when the
 * window is closed without confirming. The scope list starts with a general option whose Id is
 * null, followed by one option per category given.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Abre uma contagem, geral ou de uma categoria.</summary>
public sealed class ControleEstoqueNovoInventarioWindow : ControleEstoqueJanelaBase
{
    private readonly TextBox _descricao;
    private readonly ComboBox _categoria;
    private readonly TextBox _obs;
    /// <summary>
    /// Only Confirmar sets this value. Closing through Cancel, Escape or the title bar leaves it
    /// null, which Pedir returns to mean the operator cancelled.
    /// </summary>
    private (string? Descricao, int? CategoriaId, string? Observacao)? _resultado;

    public static (string? Descricao, int? CategoriaId, string? Observacao)? Pedir(IEnumerable<Categoria> categorias)
    {
        var janela = new ControleEstoqueNovoInventarioWindow(categorias);
        janela.ShowDialog();
        return janela._resultado;
    }

    private ControleEstoqueNovoInventarioWindow(IEnumerable<Categoria> categorias)
        : base("Novo inventário",
               "O sistema lista os produtos ativos do escopo escolhido e guarda o saldo de cada um no momento em que ele é contado. " +
               "A loja pode continuar vendendo durante a contagem: na finalização, as vendas e entradas feitas nesse meio-tempo são preservadas.",
               500)
    {
        _descricao = Campo("DESCRIÇÃO (OPCIONAL)", new TextBox { MaxLength = 100 });
        // The general option comes first and is preselected through SelectedIndex = 0, so the
        // scope defaults to all products and its null Id reaches the result as CategoriaId.
        var opcoes = new List<Opcao> { new(null, "Geral — todos os produtos ativos") };
        opcoes.AddRange(categorias.Select(c => new Opcao(c.Id, "Categoria: " + c.Nome)));
        _categoria = Campo("ESCOPO", new ComboBox { ItemsSource = opcoes, SelectedIndex = 0 });
        _obs = Campo("OBSERVAÇÃO", new TextBox { MaxLength = 500 });

        Botao("Cancelar", Close, cancelar: true);
        Botao("Abrir inventário", Confirmar, primario: true, padrao: true);

        Loaded += (_, _) => _descricao.Focus();
    }

    private void Confirmar()
    {
        int? categoria = (_categoria.SelectedItem as Opcao)?.Id;
        // Blank description or note becomes null; otherwise it is trimmed. For example, "
        // Corredor 3 " is stored as "Corredor 3".
        _resultado = (string.IsNullOrWhiteSpace(_descricao.Text) ? null : _descricao.Text.Trim(),
                      categoria,
                      string.IsNullOrWhiteSpace(_obs.Text) ? null : _obs.Text.Trim());
        Close();
    }

    private sealed record Opcao(int? Id, string Nome)
    {
        /// <summary>
        /// The ComboBox shows items through ToString, so this override makes each option appear by
        /// its label.
        /// </summary>
        public override string ToString() => Nome;
    }
}
