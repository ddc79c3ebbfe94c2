using PrireFen.Dados.Servicos;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// A saída de quem está sem licença: a conversa da Obveria, com a mensagem já pronta.
/// </summary>
public static class Conversa
{
    /// <summary>O WhatsApp da Obveria.</summary>
    public const string TelefoneObveria = "(11) 90000-0000";

    /// <summary>
    /// Abre no navegador o link da conversa com a mensagem.
    /// </summary>
    public static void Abrir(string mensagem)
    {
        // A blank message, such as before any situation is read, opens nothing.
        if (string.IsNullOrWhiteSpace(mensagem))
            return;

        try
        {
            SeloObveria.Navegador(Licencas.LinkWhatsApp(mensagem));
        }
        catch
        {
            // Any failure to open the link still leaves the user a number to write to by hand.
            Dialogo.Info("Não foi possível abrir o navegador. Fale com a Obveria pelo WhatsApp (11) 90000-0000.");
        }
    }
}

/// <summary>Um dado do painel em <c>Rótulo: Valor</c>.</summary>
public sealed record DetalheLicenca(string Rotulo, string Valor);
