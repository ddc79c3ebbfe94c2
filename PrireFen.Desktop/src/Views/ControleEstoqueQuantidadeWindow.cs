/*
 * Modal prompt for a single decimal quantity, with an optional second text box. Pedir builds the
 * window from its parameters, shows it and returns the pair captured by Confirmar, or null if the
 * operator leaves without confirming. Confirmar validates inside Dialogo.Tentar and only sets the
 * result and closes once every check passes.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Pede só uma quantidade e, opcionalmente, um texto. Devolve null se o operador cancelar.</summary>
public sealed class ControleEstoqueQuantidadeWindow : ControleEstoqueJanelaBase
{
    private readonly TextBox _valor;
    private readonly TextBox? _texto;
    private readonly bool _permiteZero;
    private readonly bool _textoObrigatorio;
    private (decimal Valor, string? Texto)? _resultado;

    public static (decimal Valor, string? Texto)? Pedir(string titulo, string mensagem, string rotuloValor, decimal? inicial, string? rotuloTexto = null, bool permiteZero = false, bool textoObrigatorio = false, string botao = "Confirmar")
    {
        var janela = new ControleEstoqueQuantidadeWindow(titulo, mensagem, rotuloValor, inicial, rotuloTexto, permiteZero, textoObrigatorio, botao);
        janela.ShowDialog();
        return janela._resultado;
    }

    private ControleEstoqueQuantidadeWindow(string titulo, string mensagem, string rotuloValor, decimal? inicial, string? rotuloTexto, bool permiteZero, bool textoObrigatorio, string botao)
        : base(titulo, mensagem, 440)
    {
        _permiteZero = permiteZero;
        _textoObrigatorio = textoObrigatorio;
        // An initial value is formatted with Numero.Qtd. With no initial value the field starts
        // empty.
        _valor = Campo(rotuloValor, CampoQtd(inicial is { } i0 ? Numero.Qtd(i0) : ""), margemBaixo: 12);
        // The text box exists only when a label is given. Otherwise _texto stays null and the
        // result's Texto is null.
        if (rotuloTexto is not null) _texto = Campo(rotuloTexto, new TextBox { MaxLength = 300 });

        Botao("Cancelar", Close, cancelar: true);
        Botao(botao, Confirmar, primario: true, padrao: true);

        // Selecting all on load means the first keystroke replaces the initial quantity.
        Loaded += (_, _) => { _valor.Focus(); _valor.SelectAll(); };
    }

    private void Confirmar()
    {
        Dialogo.Tentar(() =>
        {
            if (string.IsNullOrWhiteSpace(_valor.Text))
                throw new RegraNegocioException("Informe a quantidade.");
            decimal q = Numero.Ler(_valor.Text, "Quantidade");
            // Negative values are always rejected. Zero passes only when permiteZero is set, so
            // "0" with the default settings shows the greater-than-zero message.
            if (q < 0 || (!_permiteZero && q == 0))
                throw new RegraNegocioException("Informe uma quantidade maior que zero.");
            // Whitespace-only text trims to empty. That fails the required check and is returned
            // as null.
            string? texto = _texto?.Text.Trim();
            if (_textoObrigatorio && string.IsNullOrEmpty(texto))
                throw new RegraNegocioException("Preencha o motivo.");
            // A throw above skips this assignment and Close, so the window stays open and
            // _resultado stays unset.
            _resultado = (q, string.IsNullOrEmpty(texto) ? null : texto);
            Close();
        });
    }
}
