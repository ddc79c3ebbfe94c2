/*
 * Looks up a sale by number, shows its items as editable return lines and lets the operator choose
 * how the customer is refunded. BuscarAsync loads the sale in the background into _venda, and
 * Mostrar then rebuilds _linhas and the header from it. Any change to a line goes through
 * AtualizarTotal and AtualizarReembolso, which keep the total, the button state and the refund
 * preview in step. Registrar_Click validates the lines, gets the open cash register, asks for
 * confirmation and authorization, and saves through DevolucaoServico. It then prints, reports the
 * result and reloads the sale, while _ocupado keeps background calls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PrireFen.Desktop.ViewModels;
using PrireFen.Dados;
using PrireFen.Dados.Servicos;
using PrireFen.Dominio;

namespace PrireFen.Desktop.Views;

public partial class PdvDevolucaoWindow : Window
{
    /// <summary>
    /// Null while no sale is loaded; Mostrar, Previa and Registrar_Click all read it.
    /// </summary>
    private VendaParaDevolucao _venda;
    /// <summary>
    /// Replaced on every Mostrar; each line calls back into AtualizarTotal through Mudou.
    /// </summary>
    private List<LinhaDevolucao> _linhas = new();
    /// <summary>
    /// Set only after a successful save, and Abrir returns it once the dialog closes.
    /// </summary>
    private bool _registrou;
    /// <summary>
    /// True while a background lookup or save runs, so a second search or registration is ignored.
    /// </summary>
    private bool _ocupado;

    /// <summary>
    /// Shows the window modally and returns whether at least one return was registered; a given
    /// sale id is prefilled and searched as soon as the window loads.
    /// </summary>
    public static bool Abrir(int? vendaId)
    {
        var w = new PdvDevolucaoWindow { Owner = Application.Current.MainWindow };
        if (vendaId is int id)
            w.NumeroVenda.Text = id.ToString();

        // The search waits for Loaded so the window is on screen before the lookup and any error
        // dialog it raises.
        w.Loaded += async (_, _) =>
        {
            if (vendaId.HasValue)
                await w.BuscarAsync();
            else
                w.NumeroVenda.Focus();
        };
        w.ShowDialog();
        return w._registrou;
    }

    private PdvDevolucaoWindow()
    {
        InitializeComponent();
        // With no sale loaded Previa returns null, so this shows the generic hint for whichever
        // option starts checked.
        AtualizarReembolso();
    }

    /// <summary>
    /// Takes the first checked option in this order; when none of the three is checked, the result
    /// is ValeTroca.
    /// </summary>
    private ReembolsoDevolucao Reembolso =>
        RDinheiro.IsChecked == true ? ReembolsoDevolucao.Dinheiro
        : RFiado.IsChecked == true ? ReembolsoDevolucao.AbatimentoFiado
        : RCartao.IsChecked == true ? ReembolsoDevolucao.Cartao
        : ReembolsoDevolucao.ValeTroca;

    private void NumeroVenda_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        e.Handled = true;
        // The task is discarded; lookup errors are caught and shown inside BuscarAsync.
        _ = BuscarAsync();
    }

    private void Buscar_Click(object sender, RoutedEventArgs e)
    {
        _ = BuscarAsync();
    }

    private async Task BuscarAsync()
    {
        if (_ocupado)
            return;

        // Accepts input such as " #123 ", but rejects text that is not a number, as well as zero
        // and negative ids.
        if (!int.TryParse(NumeroVenda.Text.Trim().TrimStart('#'), out var id) || id <= 0)
        {
            Dialogo.Info("Digite o número da venda.");
            NumeroVenda.Focus();
            return;
        }

        _ocupado = true;
        try
        {
            // On failure _venda is cleared, so the Mostrar call below resets the screen to its
            // empty state.
            _venda = await Task.Run(() => new DevolucaoServico().ObterVenda(id));
        }
        catch (Exception ex)
        {
            _venda = null;
            Dialogo.Erro(ex);
        }
        finally
        {
            _ocupado = false;
        }
        Mostrar();
    }

    private void Mostrar()
    {
        var info = _venda;
        if (info == null)
        {
            // Empty state: with no lines, the total is zero and the register button is disabled.
            _linhas = new List<LinhaDevolucao>();
            Grade.ItemsSource = null;
            CabecalhoVenda.Visibility = Visibility.Collapsed;
            Vazio.Visibility = Visibility.Visible;
            TextoVazio.Text = "Busque a venda pelo número";
            AtualizarTotal();
            NumeroVenda.SelectAll();
            NumeroVenda.Focus();
            return;
        }

        var venda = info.Venda;
        _linhas = info.Itens
            .Select(i => new LinhaDevolucao { Item = i, Fator = info.Fator, Mudou = AtualizarTotal })
            .ToList();
        Grade.ItemsSource = _linhas;
        Vazio.Visibility = Visibility.Collapsed;
        CabecalhoVenda.Visibility = Visibility.Visible;

        // CriadoEm is treated as UTC and converted to local time for display.
        var data = DateTime.SpecifyKind(venda.CriadoEm, DateTimeKind.Utc).ToLocalTime();
        // Repeated payment forms are shown once; a sale with no payment records falls back to its
        // single FormaPagamento.
        var pagamento = venda.Pagamentos.Count > 0
            ? string.Join(" + ", venda.Pagamentos.Select(p => FormaPagamentoTexto.Nome(p.Forma)).Distinct())
            : FormaPagamentoTexto.Nome(venda.FormaPagamento);

        TextoVenda.Text = $"Venda nº {venda.Id} · {data:dd/MM/yyyy HH:mm} · {venda.Total:C2}"
            + (string.IsNullOrWhiteSpace(venda.Cliente) ? "" : " · " + venda.Cliente);
        TextoVendaDetalhe.Text = "Pagamento: " + pagamento
            + (venda.Desconto > 0 ? $" · desconto {venda.Desconto:C2} distribuído nos itens" : "")
            + (info.ValorJaDevolvido > 0 ? $" · já devolvido {info.ValorJaDevolvido:C2}" : "")
            + (info.PagaComCartao
                ? $" · no cartão {info.ValorCartao:C2}"
                  + (info.EstornadoCartao > 0 ? $" (já estornado {info.EstornadoCartao:C2})" : "")
                : "")
            + (info.EhFiado ? $" · dívida no fiado {info.DividaCliente:C2}" : "")
            + " · vendedor " + venda.Usuario?.Nome;

        // The fiado option is only usable while the customer still owes on a fiado sale, and it is
        // then preselected. Otherwise, a checked option that is now disabled is replaced by the
        // voucher.
        RFiado.IsEnabled = info.EhFiado && info.DividaCliente > 0;
        RCartao.IsEnabled = info.CartaoDisponivel > 0;
        if (RFiado.IsEnabled)
            RFiado.IsChecked = true;
        else if (RFiado.IsChecked == true || (RCartao.IsChecked == true && !RCartao.IsEnabled))
            RVale.IsChecked = true;

        // The grid stays filled, but the overlay covers it to say nothing is left to return.
        if (info.Itens.All(i => i.Disponivel <= 0))
        {
            Vazio.Visibility = Visibility.Visible;
            TextoVazio.Text = "Todos os itens desta venda já foram devolvidos";
        }

        AtualizarReembolso();
        AtualizarTotal();
        Motivo.Focus();
    }

    private void DevolverTudo_Click(object sender, RoutedEventArgs e)
    {
        // Fills each returnable line with its full available quantity, as text formatted by
        // Numero.Qtd.
        foreach (var linha in _linhas.Where(l => l.PodeDevolver))
            linha.Quantidade = Numero.Qtd(linha.Item.Disponivel);
        AtualizarTotal();
    }

    private void Reembolso_Checked(object sender, RoutedEventArgs e)
    {
        AtualizarReembolso();
    }

    private void AtualizarReembolso()
    {
        // Guard for calls made while the XAML is still loading, for example Checked events fired
        // before this control is assigned.
        if (AvisoReembolso == null)
            return;

        var aviso = Reembolso switch
        {
            ReembolsoDevolucao.Dinheiro => "O valor sai da gaveta do caixa aberto neste computador (reduz o dinheiro esperado).",
            ReembolsoDevolucao.ValeTroca => "Gera um vale-troca com código impresso no comprovante; o cliente usa como pagamento (F11).",
            ReembolsoDevolucao.AbatimentoFiado => "Abate o valor da dívida do cliente no fiado (sem mexer no caixa).",
            _ => "Só registra: o estorno deve ser feito na maquininha do cartão (TEF integrado requer integração homologada).",
        };
        // A specific preview, when there is one, replaces the generic hint for the method.
        AvisoReembolso.Text = Previa() ?? aviso;
    }

    /// <summary>
    /// Explains how the current total will be split, using info.Dividir into the part taken off the
    /// fiado debt (abatido) and the rest (resto). Null means there is nothing specific to say. If
    /// Dividir gives (30, 20) with cash selected, it reads "30 abatidos da dívida … e 20 em
    /// dinheiro".
    /// </summary>
    private string Previa()
    {
        var info = _venda;
        if (info == null)
            return null;

        var total = _linhas.Sum(l => l.Valor);
        if (total <= 0)
            return null;

        var (abatido, resto) = info.Dividir(total);
        var forma = DevolucaoServico.ReembolsoTexto(Reembolso).ToLowerInvariant();

        // The card limit is checked before the fiado cases, so it applies to any sale.
        if (Reembolso == ReembolsoDevolucao.Cartao && resto > info.CartaoDisponivel)
            return $"Só {info.CartaoDisponivel:C2} desta venda pode voltar para o cartão (pago no cartão: {info.ValorCartao:C2}). "
                + "Devolva o restante em dinheiro ou vale-troca em outra devolução.";

        if (!info.EhFiado)
            return null;

        // Fiado abatement can only cover abatido, so any rest must go through another method.
        if (Reembolso == ReembolsoDevolucao.AbatimentoFiado)
            return resto > 0
                ? $"O cliente deve só {abatido:C2}: escolha dinheiro ou vale-troca para os {resto:C2} restantes (o abatimento é feito junto)."
                : null;

        if (abatido <= 0)
            return null;

        return resto > 0
            ? $"Venda fiado: {abatido:C2} abatidos da dívida do cliente e {resto:C2} em {forma}."
            : $"Venda fiado: o valor todo ({abatido:C2}) é abatido da dívida do cliente — nada sai em {forma}.";
    }

    private void AtualizarTotal()
    {
        var total = _linhas.Sum(l => l.Valor);
        TextoTotal.Text = total.ToString("C2");
        // Only checks that some quantity is positive; Registrar_Click re-validates every line
        // before saving.
        BotaoRegistrar.IsEnabled = _venda != null && _linhas.Any(l => l.QuantidadeValor > 0);
        AtualizarReembolso();
    }

    /// <summary>
    /// Validation runs in order (lines, reason, refund limits, cash register), then confirmation,
    /// authorization, the save and the receipt; any failed step returns without saving.
    /// </summary>
    private async void Registrar_Click(object sender, RoutedEventArgs e)
    {
        var info = _venda;
        if (info == null || _ocupado)
            return;

        var itens = new List<ItemDevolucaoNovo>();
        foreach (var linha in _linhas)
        {
            // Blank lines are skipped, as are zero quantities. An unreadable, negative or
            // over-available quantity aborts the whole registration.
            if (string.IsNullOrWhiteSpace(linha.Quantidade))
                continue;

            if (linha.QuantidadeValor is not decimal qtd || qtd < 0)
            {
                Dialogo.Info("Quantidade inválida em \"" + linha.Item.Descricao + "\".");
                return;
            }
            if (qtd == 0)
                continue;
            if (qtd > linha.Item.Disponivel)
            {
                Dialogo.Info($"Só é possível devolver {Numero.Qtd(linha.Item.Disponivel)} {linha.Item.Unidade} de \"{linha.Item.Descricao}\".");
                return;
            }
            itens.Add(new ItemDevolucaoNovo(linha.Item.VendaItemId, qtd, linha.VoltaEstoque));
        }

        if (itens.Count == 0)
        {
            Dialogo.Info("Informe a quantidade a devolver de ao menos um item.");
            return;
        }

        var motivo = Motivo.Text.Trim();
        if (motivo.Length == 0)
        {
            Dialogo.Info("Informe o motivo da devolução.");
            Motivo.Focus();
            return;
        }

        var reembolso = Reembolso;
        // Uses the same Dividir split as Previa, so the blocking message below matches the
        // preview.
        var total = _linhas.Sum(l => l.Valor);
        var (abatido, resto) = info.Dividir(total);

        // These are the two cases Previa warns about, so its text explains the refusal.
        if ((reembolso == ReembolsoDevolucao.AbatimentoFiado && resto > 0)
            || (reembolso == ReembolsoDevolucao.Cartao && resto > info.CartaoDisponivel))
        {
            Dialogo.Info(Previa() ?? "Escolha outra forma de reembolso.");
            return;
        }

        // For example "30 abatidos do fiado + 20 em dinheiro" when both parts are positive,
        // otherwise just the one method.
        var descricao = abatido > 0 && resto > 0
            ? $"{abatido:C2} abatidos do fiado + {resto:C2} em {DevolucaoServico.ReembolsoTexto(reembolso).ToLowerInvariant()}"
            : abatido > 0
                ? "abatimento no fiado"
                : DevolucaoServico.ReembolsoTexto(reembolso).ToLowerInvariant();

        int? caixaId = null;
        _ocupado = true;
        try
        {
            // Null when this terminal has no open cash register; the id is passed on with the
            // return.
            caixaId = (await Task.Run(() => new CaixaServico().ObterAberto(Sessao.Terminal)))?.Id;
        }
        catch (Exception ex)
        {
            Dialogo.Erro(ex);
            _ocupado = false;
            return;
        }
        _ocupado = false;

        // Only the cash part (resto) needs the drawer; a return fully taken off the fiado debt can
        // go ahead with no register open.
        if (reembolso == ReembolsoDevolucao.Dinheiro && resto > 0 && !caixaId.HasValue)
        {
            Dialogo.Info("Abra o caixa deste computador para devolver em dinheiro, ou escolha outro reembolso.");
            return;
        }

        if (!Dialogo.Confirmar($"Registrar a devolução de {total:C2} da venda nº {info.Venda.Id} ({descricao})?"))
            return;

        // Asked only after the operator confirms; a null result means no authorization, and
        // nothing is saved.
        var autorizador = Autorizacao.SolicitarPermissao(
            new PermissaoChave("venda.devolver"),
            "Devolução de venda",
            $"Venda nº {info.Venda.Id} · {total:C2} · {descricao} · motivo: {motivo}");
        if (!autorizador.HasValue)
            return;

        _ocupado = true;
        // On a failed save, AtualizarTotal re-enables the button.
        BotaoRegistrar.IsEnabled = false;
        ResultadoDevolucao resultado;
        try
        {
            var dados = new DevolucaoNova(info.Venda.Id, itens, motivo, reembolso, Sessao.UsuarioId, autorizador.Value, caixaId);
            resultado = await Task.Run(() => new DevolucaoServico().Registrar(dados));
        }
        catch (Exception ex)
        {
            Dialogo.Erro(ex);
            _ocupado = false;
            AtualizarTotal();
            return;
        }
        _ocupado = false;
        _registrou = true;

        // Decisions below use the method recorded in the result, not the selected option.
        var feito = resultado.Devolucao.Reembolso;
        if (feito == ReembolsoDevolucao.Dinheiro)
            VendasViewModel.AbrirGavetaSemEsperar();

        var abatimento = resultado.Abatimento;
        // When part was taken off the fiado debt, the result holds two returns, and both ids are
        // reported.
        var mensagem = abatimento != null
            ? $"Devoluções nº {abatimento.Id} e {resultado.Devolucao.Id} registradas: {resultado.ValorTotal:C2} ({abatimento.Valor:C2} abatidos do fiado + {resultado.Devolucao.Valor:C2} em {DevolucaoServico.ReembolsoTexto(feito).ToLowerInvariant()})."
            : $"Devolução nº {resultado.Devolucao.Id} registrada: {resultado.Devolucao.Valor:C2}.";

        mensagem += feito switch
        {
            ReembolsoDevolucao.Dinheiro => "\n\nEntregue o dinheiro ao cliente (a gaveta foi aberta, se configurada).",
            ReembolsoDevolucao.ValeTroca => $"\n\nVale-troca: {resultado.Vale.Codigo} — {resultado.Vale.Valor:C2}"
                + (resultado.Vale.ValidoAte is DateOnly validade ? $", válido até {validade:dd/MM/yyyy}" : "")
                + ".",
            ReembolsoDevolucao.AbatimentoFiado => "\n\nO valor foi abatido da dívida do cliente no fiado.",
            _ => $"\n\nFaça o estorno de {resultado.Devolucao.Valor:C2} na maquininha do cartão.",
        };

        // Prints when the config says so, always for a voucher whose code must be handed over, and
        // otherwise on request. The request dialog already shows the message, so it is not
        // repeated when the operator declines.
        var imprimir = Banco.Config.ImprimirCupom
            || feito == ReembolsoDevolucao.ValeTroca
            || Dialogo.Confirmar(mensagem + "\n\nImprimir o comprovante da devolução?");
        if (imprimir)
        {
            var erro = Cupom.ImprimirDevolucao(resultado.Devolucao.Id, resultado.Abatimento?.Id);
            if (erro != null)
                mensagem += "\n\n(Comprovante não impresso: " + erro + ")";
        }
        if (imprimir || feito == ReembolsoDevolucao.ValeTroca)
            Dialogo.Info(mensagem);

        // Reloading updates each item's available quantity; Motivo is cleared afterwards because
        // Mostrar focuses it.
        await BuscarAsync();
        Motivo.Clear();
    }
}
