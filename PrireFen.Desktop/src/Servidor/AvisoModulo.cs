namespace PrireFen.Desktop.Servidor;

using PrireFen.Dados.Servicos;

/// <summary>
/// A mensagem que o portal mostra quando o servidor recusa uma escrita: se o módulo ficou
/// indisponível, vale a mensagem do módulo; senão, o texto de módulo desligado.
/// </summary>
internal static class AvisoModulo
{
    public static string? Texto(string modulo, string desligado)
    {
        // If the module check throws, the caller still gets the switched-off text instead of an
        // exception.
        try
        {
            return Modulos.PodeEncerrar(modulo) ? Modulos.MensagemIndisponivel(modulo) : desligado;
        }
        catch
        {
            return desligado;
        }
    }
}
