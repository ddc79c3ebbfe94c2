/*
 * Runs the counting step of a stock inventory: picking a row, recording or undoing a counted
 * quantity, finalizing or cancelling the inventory, and exporting its report as PDF or CSV.
 * Picking a row fills ItemContagem and the input fields. ConfirmarContagem then writes through _s
 * on a background task, puts the returned row into ItensInventario, and refreshes the summary and
 * footer. Each write re-reads the inventory summary from the service afterwards. Messages go to
 * StatusContagem and StatusContagemErro, and PedirFoco tells the view which field to focus, by the
 * names "qtdContagem" or "codigoContagem".
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PrireFen.Dados.Relatorios;
using PrireFen.Dados.Servicos;
using PrireFen.Desktop.Views;

namespace PrireFen.Desktop.ViewModels;

/// <summary>Controle de estoque: depósitos, transferências, perdas, validade e inventário.</summary>
public partial class ControleEstoqueViewModel : PaginaViewModel
{
    /// <summary>
    /// Loads the chosen row into the counting fields. With SomarContagem on, the quantity starts as
    /// "1" so each scan adds one unit; otherwise it starts empty for a full count.
    /// </summary>
    private void SelecionarParaContagem(ItemInventarioInfo item)
    {
        ItemContagem = item;
        CodigoContagem = item.Codigo + " — " + item.Produto;
        QtdContagem = SomarContagem ? "1" : "";
        // An uncounted row shows the current system balance. A counted row shows the last count,
        // plus who counted it and the local time when these are known, and says whether the typed
        // value will be added or will replace the count.
        var ja = item.Contado == null
            ? $"Saldo no sistema agora: {Numero.Qtd(item.EstoqueAtual)} {item.Unidade}. Digite a quantidade contada e tecle Enter."
            :
            $"Já contado: {Numero.Qtd(item.Contado ?? 0)} {item.Unidade}" +
            (item.Usuario == null ? "" : " por " + item.Usuario) +
            (item.ContadoEm == null ? "" : $" às {item.ContadoEm.Value.ToLocalTime():HH:mm}") +
            (SomarContagem ? ". O valor digitado será SOMADO." : ". O valor digitado SUBSTITUI a contagem.");
        Status(ja, false);
        PedirFoco?.Invoke("qtdContagem");
    }

    // Seleciona uma linha da lista de contagem para editar a quantidade.
    [RelayCommand]
    private void EditarItem(ItemInventarioInfo item)
    {
        // Rows can only be edited while the inventory is open; a null row does nothing.
        if (item == null || !InventarioAberto)
        {
            return;
        }

        SelecionarParaContagem(item);
    }

    // Grava a quantidade digitada para o item selecionado; sem item selecionado, procura o código digitado.
    [RelayCommand]
    private async Task ConfirmarContagem()
    {
        // InventarioAtual is read once, so the later async write uses this inventory even if the
        // selection changes meanwhile.
        var inv = InventarioAtual;
        if (inv == null || !inv.Aberto)
        {
            return;
        }
        var item = ItemContagem;
        if (item == null)
        {
            await LocalizarContagem(); // nenhum item selecionado: o Enter do campo "quantidade" também procura
            return;
        }
        // Rejects blank, unparsable and negative input; zero is a valid count.
        if (string.IsNullOrWhiteSpace(QtdContagem) || !Numero.TentarLer(QtdContagem, out var qtd) || qtd < 0)
        {
            Status("Quantidade inválida. Use números (ex.: 12 ou 1,250 para kg).", true);
            PedirFoco?.Invoke("qtdContagem");
            return;
        }

        // A unidade do produto normalmente não comporta decimais: avisa antes de gravar (p.ex. "2,5 UN").
        var temFracao = qtd > 0 && qtd != Math.Round(qtd);
        // Only positive fractional values are checked: 2.5 in "UN" asks for confirmation, while 2
        // or 0 goes straight through. Units outside this list are never questioned.
        if (temFracao && new[] { "UN", "CX", "PCT", "FD", "DZ", "PC" }.Contains(item.Unidade))
        {
            if (!Dialogo.Confirmar(
                    $"A unidade de \"{item.Produto}\" é {item.Unidade}, mas a quantidade tem casas decimais ({Numero.Qtd(qtd)}). Gravar assim?"))
            {
                return;
            }
        }

        // The add-or-replace mode is captured before the async work, so toggling it during the
        // save does not affect this write.
        var somar = SomarContagem;
        await ExecutarAsync(async () =>
        {
            await GravarContagemAsync(inv.Id, item, qtd, somar);
            // Runs whenever GravarContagemAsync returns normally, including when it has caught a
            // business-rule error and shown it.
            ItemContagem = null;
            CodigoContagem = QtdContagem = "";
            PedirFoco?.Invoke("codigoContagem");
        });
    }

    /// <summary>
    /// Calls Contar and ObterInventario in one background task and gets back the updated row and
    /// the fresh summary as a tuple.
    /// </summary>
    private async Task GravarContagemAsync(int inventarioId, ItemInventarioInfo item, decimal qtd, bool somar)
    {
        try
        {
            var (novo, atual) = await Task.Run(() =>
                (_s.Contar(inventarioId, item.ProdutoId, qtd, somar, Sessao.UsuarioId, "Desktop"), _s.ObterInventario(inventarioId)));

            // troca a linha no grid (ou, se ela não está na lista filtrada, insere no topo conforme o filtro)
            var idx = ItensInventario.ToList().FindIndex(i => i.ProdutoId == novo.ProdutoId);
            if (idx >= 0)
            {
                ItensInventario[idx] = novo;
            }
            else
            {
                // A row missing from the filtered list is added at the top only under the
                // Pendentes or Divergentes filters; with any other filter it is not inserted.
                var f = FiltroItens;
                if (f is FiltroItensInventario.Pendentes or FiltroItensInventario.Divergentes)
                {
                    ItensInventario.Insert(0, novo);
                }
            }
            AtualizarResumo(atual);
            AtualizarRodapeItens();

            // A null difference counts as zero. The "+" sign is added only for positive
            // differences, so a difference of 3 reads "diferença +3".
            var d = novo.Diferenca ?? 0;
            var difTxt = d == 0 ? " · confere com o sistema" : " · diferença " + (d > 0 ? "+" : "") + Numero.Qtd(d);
            Status($"✓ {novo.Produto}: contado {Numero.Qtd(novo.Contado ?? 0)} {novo.Unidade}{difTxt}");
        }
        catch (Dominio.RegraNegocioException ex)
        {
            Status(ex.Message, true);
            // A message about the inventory being finalized or cancelled means the open state on
            // screen is stale, so the inventory list is reloaded.
            if (ex.Message.Contains("finalizado") || ex.Message.Contains("cancelado"))
            {
                await CarregarInventariosCoreAsync();
            }
        }
    }

    // Desfaz a contagem de um item: volta a "não contado". Exige o inventário aberto.
    [RelayCommand]
    private async Task LimparContagem(ItemInventarioInfo? item)
    {
        // With no argument, the currently selected item is used.
        item ??= ItemContagem;
        if (item == null)
        {
            return;
        }
        var inv = InventarioAtual;
        if (inv == null || !inv.Aberto)
        {
            return;
        }
        // A row that was never counted has nothing to undo.
        if (item.Contado == null)
        {
            Dialogo.Info("Este item ainda não foi contado.");
            return;
        }
        if (!Dialogo.Confirmar(
                $"Desfazer a contagem de \"{item.Produto}\" ({Numero.Qtd(item.Contado ?? 0)} {item.Unidade})?"))
        {
            return;
        }
        await ExecutarAsync(async () =>
        {
            try
            {
                var (novo, atual) = await Task.Run(() =>
                    (_s.LimparContagem(inv.Id, item.ProdutoId, Sessao.UsuarioId)!, _s.ObterInventario(inv.Id)));
                // Unlike saving, this does not insert a row that is missing from the filtered
                // list.
                var idx = ItensInventario.ToList().FindIndex(i => i.ProdutoId == novo.ProdutoId);
                if (idx >= 0)
                {
                    ItensInventario[idx] = novo;
                }
                AtualizarResumo(atual);
                AtualizarRodapeItens();
                Status($"Contagem de \"{novo.Produto}\" desfeita");
            }
            catch (Dominio.RegraNegocioException ex)
            {
                Status(ex.Message, true);
            }
        });
    }

    // Esvazia o campo de leitura e volta o foco para o código, mantendo o inventário pronto para
    // a próxima leitura. O usuário pode escanear um novo código ou digitá-lo e teclar Enter.
    [RelayCommand]
    private void CancelarSelecaoContagem()
    {
        // Clearing ItemContagem makes the next Enter in the quantity field search by code instead
        // of saving (see ConfirmarContagem).
        ItemContagem = null;
        CodigoContagem = QtdContagem = "";
        Status("Leia o código de barras ou digite o código/nome e tecle Enter.");
        PedirFoco?.Invoke("codigoContagem");
    }

    /// <summary>
    /// Every counting message in this file passes through here; erro defaults to false for success
    /// messages.
    /// </summary>
    private void Status(string texto, bool erro = false)
    {
        StatusContagem = texto;
        StatusContagemErro = erro;
    }

    /// <summary>
    /// Checks run in this order: management permission, a fresh summary, at least one counted item
    /// unless uncounted items are zeroed, a summary confirmation, a second confirmation for
    /// zeroing, and authorization for non-administrators. Only then does the service call run.
    /// </summary>
    [RelayCommand]
    private async Task FinalizarInventario()
    {
        var inv = InventarioAtual;
        if (inv == null || !inv.Aberto)
        {
            return;
        }
        try
        {
            // A missing permission surfaces as an exception, which is shown as an error dialog.
            Sessao.ExigirGestao();
        }
        catch (Exception ex)
        {
            Dialogo.Erro(ex);
            return;
        }
        // Starts from the cached summary, so atual has a value even if the refresh inside
        // ExecutarAsync does not assign it.
        InventarioResumo atual = inv;
        await ExecutarAsync(async () => atual = await Task.Run(() => _s.ObterInventario(inv.Id)));

        // With nothing counted, finalizing is allowed only when uncounted items are to be zeroed.
        if (atual.Contados == 0 && !ZerarNaoContados)
        {
            Dialogo.Info("Nenhum item foi contado ainda. Conte ao menos um produto (ou cancele o inventário).");
            return;
        }
        // Using the formula stated in this message: a product counted at 10, with a system balance
        // of 8 at counting and 6 now, ends at 10 + (6 − 8) = 8.
        if (!Dialogo.Confirmar(
                $"Finalizar \"{atual.Descricao}\"?\n\n" +
                $"• {atual.Contados:N0} item(ns) contado(s), {atual.Divergentes:N0} com divergência\n" +
                $"• Sobras: {atual.ValorSobras:C2} · Faltas: {atual.ValorFaltas:C2} (ao custo)\n" +
                (atual.Pendentes > 0
                    ? (ZerarNaoContados
                        ? $"• {atual.Pendentes:N0} item(ns) NÃO contado(s) terão o estoque ZERADO\n"
                        : $"• {atual.Pendentes:N0} item(ns) não contado(s) ficam com o saldo atual\n")
                    : "") +
                "\nAo finalizar, o novo saldo de cada item contado é: contado + (saldo atual − saldo do sistema no momento da contagem). Assim as vendas e entradas feitas durante a contagem são preservadas, sem contar nenhuma duas vezes. Ao somar leituras, vale o saldo da primeira leitura do item. Se o resultado for negativo, o saldo fica zero.\n\n" +
                "Depois de finalizado, o inventário não pode ser alterado."))
        {
            return;
        }

        if (ZerarNaoContados && atual.Pendentes > 0 &&
            !Dialogo.Confirmar($"ATENÇÃO: {atual.Pendentes:N0} produto(s) que ninguém contou ficarão com estoque ZERO.\n\nTem certeza?"))
        {
            return;
        }

        // Quem não é administrador precisa da autorização de um administrador ou supervisor.
        if (!Sessao.EhAdministrador && Autorizacao.SolicitarPermissao(
                new PermissaoChave("estoque.inventario"), "Finalizar inventário",
                $"#{atual.Id} {atual.Descricao} · {atual.Divergentes} divergência(s)") is null)
        {
            Dialogo.Info("Finalização não autorizada. Um administrador ou supervisor precisa liberar.");
            return;
        }

        // Captured before the async work, so a change to the checkbox after confirmation does not
        // alter the call.
        var zerar = ZerarNaoContados;
        await ExecutarAsync(async () =>
        {
            try
            {
                await Task.Run(() =>
                    _s.FinalizarInventario(inv.Id, zerar, Sessao.UsuarioId, "Desktop"));
                // These totals come from the summary read before confirmation, not from anything
                // returned by FinalizarInventario.
                Dialogo.Info($"Inventário finalizado.\nSobras: {atual.ValorSobras:C2} · Faltas: {atual.ValorFaltas:C2}");
                await CarregarInventariosCoreAsync();
                PedirFoco?.Invoke("codigoContagem");
            }
            catch (Dominio.RegraNegocioException ex)
            {
                // On a business-rule error the list is still reloaded, so the screen reflects the
                // inventory's real state.
                Dialogo.Info(ex.Message);
                await CarregarInventariosCoreAsync();
            }
        });
    }

    [RelayCommand]
    private async Task CancelarInventario()
    {
        var inv = InventarioAtual;
        if (inv == null || !inv.Aberto)
        {
            return;
        }
        var res = PromptWindow.Pedir("Cancelar inventário",
            $"\"{inv.Descricao}\" será cancelado e as contagens descartadas. O estoque não é alterado.",
            null, "MOTIVO");
        // The positional pattern takes the second tuple element as the reason and exits when the
        // prompt returns null.
        if (res is not (_, var motivo))
        {
            return;
        }
        await ExecutarAsync(async () =>
        {
            try
            {
                // A blank reason is sent as null; any other reason is trimmed.
                await Task.Run(() => _s.CancelarInventario(inv.Id, string.IsNullOrWhiteSpace(motivo) ? null : motivo.Trim(), Sessao.UsuarioId, "Desktop"));
                await CarregarInventariosCoreAsync();
                PedirFoco?.Invoke("codigoContagem");
            }
            catch (Dominio.RegraNegocioException ex)
            {
                Dialogo.Info(ex.Message);
                await CarregarInventariosCoreAsync();
            }
        });
    }

    // ─── Exportar (PDF/CSV) ──────────────────────────────────────────────

    [RelayCommand]
    private async Task ExportarInventario(string param)
    {
        var inv = InventarioAtual;
        if (inv == null)
        {
            return;
        }
        var formato = param.EndsWith("csv") ? "csv" : "pdf";
        var somenteDiv = !param.StartsWith("todos");
        await ExportarAsync(() => _s.RelatorioInventario(inv.Id, somenteDiv),
            $"inventario-{inv.Id}-{(somenteDiv ? "divergencias" : "completo")}", formato);
    }

    /// <summary>
    /// Builds the report in the background, asks where to save it, writes it with the matching
    /// writer, then opens the file.
    /// </summary>
    private async Task ExportarAsync(Func<Relatorio> gerar, string nomeBase, string formato = "pdf")
    {
        // Any value other than "csv" is treated as PDF, so the file extension and filter always
        // match one of the two writers.
        formato = formato == "csv" ? "csv" : "pdf";
        Relatorio? rel = null;
        // If generation does not assign rel, it stays null and the export stops at the next check.
        await ExecutarAsync(async () => rel = await Task.Run(gerar));
        if (rel == null)
        {
            return;
        }
        // An empty report is exported only when the user confirms.
        if (rel.Linhas.Count == 0 && !Dialogo.Confirmar("O relatório não tem linhas. Exportar mesmo assim?"))
        {
            return;
        }
        // The folder is created in advance so the save dialog can open there; a failure here is
        // ignored.
        var pasta = RelatoriosViewModel.PastaRelatorios;
        try
        {
            Directory.CreateDirectory(pasta);
        }
        catch
        {
            /* se a pasta não puder ser criada o diálogo abre na pasta padrão */
        }
        var dlg = new SaveFileDialog
        {
            InitialDirectory = pasta,
            FileName = nomeBase + "." + formato,
            Filter = formato == "pdf" ? "PDF (*.pdf)|*.pdf" : "CSV para Excel (*.csv)|*.csv"
        };
        // ShowDialog returns a nullable bool, and only an explicit true goes on to save.
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        var caminho = dlg.FileName;
        await ExecutarAsync(async () =>
        {
            await Task.Run(() =>
            {
                if (formato == "pdf")
                {
                    new PdfRelatorio().Salvar(rel, caminho);
                }
                else
                {
                    new CsvRelatorio().Salvar(rel, caminho);
                }
            });
            Status(formato == "pdf" ? "PDF salvo" : "Planilha salva");
            // Runs only after the writer finished without throwing; the file opens in its
            // associated program.
            AbrirArquivo(caminho);
        });
    }

    /// <summary>Abre o arquivo salvo no programa padrão do Windows (leitor de PDF, planilha).</summary>
    private static void AbrirArquivo(string caminho) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
}
