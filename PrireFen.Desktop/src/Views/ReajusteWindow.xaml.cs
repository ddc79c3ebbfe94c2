/*
 * Applies a percentage adjustment to a given list of products through a modal dialog owned by the
 * main window. Abrir returns true only when the dialog result was set by a successful apply.
 * Aplicar_Click reads and validates the percentage, asks for confirmation, then hands the ids to
 * ProdutoServico.Reajustar.
 */
using System.Collections.Generic;
using System.Windows;

using PrireFen.Dados.Servicos;
using PrireFen.Desktop;

namespace PrireFen.Desktop.Views;

/// <summary>
/// Reajuste percentual do preço de venda ou do preço de custo dos produtos informados.
/// </summary>
public partial class ReajusteWindow : Window
{
    private readonly List<int> _ids;

    /// <summary>Abre o reajuste dos produtos informados; devolve <c>true</c> quando foi aplicado.</summary>
    public static bool Abrir(List<int> ids) =>
        new ReajusteWindow(ids) { Owner = Application.Current.MainWindow }.ShowDialog() == true;

    private ReajusteWindow(List<int> ids)
    {
        InitializeComponent();
        _ids = ids;
        Info.Text = $"O reajuste será aplicado aos {ids.Count} produto(s) que estão aparecendo na lista agora " +
                    "(use a busca e os filtros para escolher, por exemplo, uma categoria inteira). " +
                    "Todas as alterações ficam no histórico de preços.";
        Loaded += (_, _) => Percentual.Focus();
    }

    private void Aplicar_Click(object sender, RoutedEventArgs e)
    {
        Dialogo.Tentar(() =>
        {
            var percentual = Numero.Ler(Percentual.Text, "Percentual");
            // A zero percentage is rejected as a business-rule error before confirmation or any
            // service call.
            if (percentual == 0)
            {
                throw new Dominio.RegraNegocioException("Informe o percentual.");
            }
            var alvo = SobreVenda.IsChecked == true ? "preço de venda" : "preço de custo";
            // The format always shows the sign: 5 appears as "+5" and -3 as "-3".
            if (!Dialogo.Confirmar($"Aplicar {percentual:+0.##;-0.##}% no {alvo} de {_ids.Count} produto(s)?"))
            {
                return;
            }
            // Unchecked or null SobreVenda means the cost price is adjusted.
            var quantos = new ProdutoServico()
                .Reajustar(_ids, percentual, aplicarNoCusto: SobreVenda.IsChecked != true, Sessao.UsuarioId);
            Dialogo.Info($"{quantos} produto(s) reajustado(s).");
            // This closes the dialog so Abrir returns true; declining the confirmation leaves it
            // open.
            DialogResult = true;
        });
    }
}
