using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.ViewModels;

/// <summary>
/// Mostra uma exceção num diálogo; quando é falta de conexão com o banco,
/// descreve o problema em português simples.
/// </summary>
internal static class ErroPdv
{
    public static void Mostrar(System.Exception ex, string? consequencia = null)
    {
        // Only a lost database connection gets the plain message; any other exception is shown
        // unchanged.
        if (!FalhaBanco.SemConexao(ex))
        {
            Dialogo.Erro(ex);
            return;
        }

        // Consequencia, when given, sits between the problem and the advice, separated by blank
        // lines.
        Dialogo.Erro(new RegraNegocioException(
            "Sem conexão com o servidor de banco de dados." +
            (consequencia == null ? "" : "\n\n" + consequencia) +
            "\n\nConfira a rede deste computador e se o servidor está ligado, " +
            "e tente de novo."));
    }
}
