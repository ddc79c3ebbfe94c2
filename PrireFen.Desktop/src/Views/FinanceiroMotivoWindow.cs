/*
 * Asks for a mandatory reason and passes the trimmed text to a callback supplied by the caller,
 * which performs the reversal or cancellation itself.
 */
using System.Windows;
using System.Windows.Controls;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

/// <summary>Pede o motivo antes de estornar ou cancelar.</summary>
public class FinanceiroMotivoWindow : FinanceiroJanela
{
    private readonly Func<string, Task> _acao;

    private readonly TextBox _motivo = Texto(200);

    private FinanceiroMotivoWindow(string titulo, string mensagem, string textoOk, Func<string, Task> acao)
        : base(titulo, mensagem, textoOk, comprimento: 480)
    {
        _acao = acao;
        Adicionar(Campo("MOTIVO *", _motivo, 4));
        Loaded += (_, _) => _motivo.Focus();
    }

    public static bool Pedir(string titulo, string mensagem, string textoOk, Func<string, Task> acao) =>
        new FinanceiroMotivoWindow(titulo, mensagem, textoOk, acao).Mostrar();

    protected override async Task SalvarAsync()
    {
        // Blank or whitespace-only input is refused before the callback runs, so the action never
        // receives an empty reason.
        if (string.IsNullOrWhiteSpace(_motivo.Text))
        {
            throw new RegraNegocioException("Informe o motivo.");
        }

        await _acao(_motivo.Text.Trim());
    }
}
